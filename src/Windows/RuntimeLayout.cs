/*
 * Local file rules of the workspace: saved lists may not be reached through a link or junction,
 * and files written for the engine are readable by the current Windows user alone.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obsidian.Windows;

internal static class RuntimeLayout
{
    /// <summary>
    /// A null, empty or missing path passes; an existing one that is a reparse point throws.
    /// </summary>
    internal static void RejectReparsePoint(string? path)
    {
        if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new LauncherException("Workspace files must not be links or junctions.");
        }
    }

    /// <summary>
    /// Replaces the file's DACL with one protected entry: full control for the current user.
    /// </summary>
    internal static void SetUserOnlyFileAcl(string path)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}

/// <summary>
/// Refused local input or state, with a message that can be shown as it is.
/// </summary>
internal sealed class LauncherException(string message) : Exception(message);
