/*
 * Loads, validates and saves the account and proxy lists as UTF-8 text files, and uses a SHA-256
 * fingerprint as a check that the file has not changed since it was read. Load reads at most 1 MiB
 * and returns the text with a hash of the raw bytes. Save and StageProxies validate first, then
 * compare the caller's fingerprint with a fresh Load before writing anything. Accounts are written
 * to a random temp file and then moved over the target. Proxies are only written to a stage file
 * named by request id; once the list has been replaced, CompleteProxySave confirms the new hash
 * and removes the stage file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Obsidian.Windows;

internal enum WorkspaceInputKind { Accounts, Proxies }

internal sealed record ValidatedWorkspaceInput(string Text, int Count);

internal sealed record StagedProxySave(string RequestId, string ExpectedFingerprint, string ProposedFingerprint);

internal sealed class WorkspaceInputStore
{
    /// <summary>
    /// The first argument stops GetBytes from emitting a BOM, and the second makes invalid bytes
    /// throw, which is what Load turns into a friendly error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Equals 1,048,576 bytes. It caps both raw file size and the UTF-8 byte count of text.
    /// </summary>
    internal const int MaxBytes = 1 << 20;
    private readonly string accountsPath;
    private readonly string proxiesPath;
    public WorkspaceInputStore(string accountsPath, string proxiesPath) { this.accountsPath = accountsPath; this.proxiesPath = proxiesPath; }
    private string PathFor(WorkspaceInputKind kind) => kind == WorkspaceInputKind.Accounts ? accountsPath : proxiesPath;

    internal WorkspaceInputDocument Load(WorkspaceInputKind kind)
    {
        var path = PathFor(kind);
        RuntimeLayout.RejectReparsePoint(Path.GetDirectoryName(path));
        RuntimeLayout.RejectReparsePoint(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is checked before reading and again after copying, because the file can grow
        // between the two.
        if (stream.Length > MaxBytes) throw new LauncherException("The saved list exceeds 1 MiB.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        if (bytes.Length > MaxBytes) throw new LauncherException("The saved list exceeds 1 MiB.");
        // The hash covers the raw bytes, including any BOM, while the returned text has the BOM
        // stripped. Convert.ToHexString yields uppercase hex.
        try { return new WorkspaceInputDocument(Utf8.GetString(bytes).TrimStart('\uFEFF'), Convert.ToHexString(SHA256.HashData(bytes))); }
        catch (DecoderFallbackException) { throw new LauncherException("The saved list must contain UTF-8 text."); }
    }

    internal WorkspaceInputDocument Save(WorkspaceInputKind kind, string text, string expectedFingerprint)
    {
        // Proxies must go through StageProxies instead.
        if (kind == WorkspaceInputKind.Proxies)
            throw new LauncherException("Proxy saves must run through the engine to preserve saved sessions.");
        // Validation runs before the fingerprint check, so bad input fails without touching the
        // disk.
        var validated = Validate(kind, text);
        var path = PathFor(kind);
        // This is an ordinal comparison against Load's uppercase hex, so callers must pass the
        // fingerprint exactly as Load or Save returned it.
        if (Load(kind).Fingerprint != expectedFingerprint) throw new LauncherException("This list changed outside the editor. Reload the saved list before saving again.");
        // The temp file sits beside the target; the "N" format gives 32 hex digits with no dashes.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws if the name already exists. The ACL is set before any bytes are
            // written, and Flush(true) pushes the data to disk. The using block closes the handle
            // before the move.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { RuntimeLayout.SetUserOnlyFileAcl(temp); var bytes = Utf8.GetBytes(validated.Text); stream.Write(bytes); stream.Flush(true); }
            RuntimeLayout.RejectReparsePoint(path);
            File.Move(temp, path, true);
            // No BOM is written, so this hash matches what a later Load of the file computes.
            return new WorkspaceInputDocument(validated.Text, Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(validated.Text))));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal StagedProxySave StageProxies(string text, string expectedFingerprint, string requestId)
    {
        if (!NativeValidation.HexId(requestId)) throw new LauncherException("Invalid proxy save identifier.");
        var validated = Validate(WorkspaceInputKind.Proxies, text);
        if (Load(WorkspaceInputKind.Proxies).Fingerprint != expectedFingerprint) throw new LauncherException("This list changed outside the editor. Reload the saved list before saving again.");
        var temp = ProxyStagePath(requestId);
        var bytes = Utf8.GetBytes(validated.Text);
        // CreateNew makes a reused request id throw while its stage file still exists. The stage
        // file stays on disk for the engine until CompleteProxySave or DiscardProxyStage deletes
        // it.
        using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        RuntimeLayout.SetUserOnlyFileAcl(temp);
        stream.Write(bytes);
        stream.Flush(true);
        // Both fingerprints are lowercased, unlike Load and Save. CompleteProxySave therefore
        // compares case-insensitively.
        return new StagedProxySave(requestId, expectedFingerprint.ToLowerInvariant(), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    internal WorkspaceInputDocument CompleteProxySave(StagedProxySave staged)
    {
        var current = Load(WorkspaceInputKind.Proxies);
        // Succeeds only if the saved list now hashes to the staged bytes. On a mismatch it throws
        // before discarding, so the stage file is kept.
        if (!current.Fingerprint.Equals(staged.ProposedFingerprint, StringComparison.OrdinalIgnoreCase)) throw new LauncherException("The proxy list changed after migration. Reload the saved list.");
        DiscardProxyStage(staged);
        return current;
    }

    internal void DiscardProxyStage(StagedProxySave staged)
    {
        var temp = ProxyStagePath(staged.RequestId);
        RuntimeLayout.RejectReparsePoint(temp);
        if (File.Exists(temp)) File.Delete(temp);
    }

    private string ProxyStagePath(string requestId)
    {
        if (!NativeValidation.HexId(requestId)) throw new LauncherException("Invalid proxy save identifier.");
        // For example, request id "ab12" gives ".obsidian-proxies-ab12.tmp" in the proxies
        // directory.
        return Path.Combine(Path.GetDirectoryName(proxiesPath)!, ".obsidian-proxies-" + requestId + ".tmp");
    }

    internal static ValidatedWorkspaceInput Validate(WorkspaceInputKind kind, string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes) throw new LauncherException("The list must be no larger than 1 MiB.");
        // CRLF becomes LF. A lone CR stays inside its line, where the control-character checks
        // then reject it.
        var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
        var entries = new List<string>();
        var emails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first account line fixes tab or colon format, and every later line must match it.
        bool? tabFormat = null;
        for (var index = 0; index < lines.Length; index++)
        {
            // Lines are kept as written, surrounding whitespace included. Only the comment test
            // trims, so "  # note" is still skipped.
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            var valid = true;
            if (kind == WorkspaceInputKind.Accounts)
            {
                var usesTab = line.Contains('\t');
                if (tabFormat is null) tabFormat = usesTab;
                else if (tabFormat != usesTab) throw new LauncherException($"Line {index + 1}: use one account format throughout the list.");
                var parts = usesTab ? line.Split('\t') : line.Split(':', 2);
                string email = "", secret = "", label = "";
                // Tab form is label, email, secret, plus an optional fourth field that must be
                // exactly "-".
                if (usesTab && parts.Length is 3 or 4) { label = parts[0]; email = parts[1]; secret = parts[2]; valid = ValidLabel(label) && (parts.Length == 3 || parts[3] == "-"); }
                else if (!usesTab && parts.Length == 2) { label = email = parts[0]; secret = parts[1]; }
                else valid = false;
                valid = valid && ValidEmail(email) && ValidSecret(secret);
                // Duplicates are matched case-insensitively and only reported for lines that are
                // otherwise valid.
                if (valid && (!emails.Add(email) || !labels.Add(label))) throw new LauncherException($"Line {index + 1}: this account is already in the list.");
            }
            else valid = ValidProxy(line);
            if (!valid) throw new LauncherException(kind == WorkspaceInputKind.Accounts ? $"Line {index + 1}: enter email:password, with a valid email and a non-empty password." : $"Line {index + 1}: enter hostname-or-IP:port:username:password (use [IPv6]:port:username:password for IPv6).");
            entries.Add(line);
            // Fails as the 10,001st entry is added.
            if (entries.Count > 10_000) throw new LauncherException("A list can contain at most 10,000 entries.");
        }
        // Entries are joined with LF and end with a trailing newline; an empty list yields "".
        var normalized = entries.Count == 0 ? "" : string.Join("\n", entries) + "\n";
        // Rechecked because the added trailing newline can push an input of exactly MaxBytes over
        // the limit.
        if (Encoding.UTF8.GetByteCount(normalized) > MaxBytes) throw new LauncherException("The list must be no larger than 1 MiB.");
        return new ValidatedWorkspaceInput(normalized, entries.Count);
    }

    private static bool ValidSecret(string value) => value.Length > 0 && Encoding.UTF8.GetByteCount(value) <= 4096 && !value.Any(char.IsControl);
    /// <summary>
    /// Labels are lowercase, 1 to 64 characters, and start with a letter or digit. The Windows
    /// device names con, prn, aux, nul, com0–com9 and lpt0–lpt9 are excluded.
    /// </summary>
    private static bool ValidLabel(string value) => Regex.IsMatch(value, @"^[a-z0-9][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant) && value is not ("con" or "prn" or "aux" or "nul") && !Regex.IsMatch(value, @"^(com|lpt)[0-9]$", RegexOptions.CultureInvariant);
    private static bool ValidEmail(string value)
    {
        // Requires at most 254 characters, exactly one "@", and a local part of 1 to 64
        // characters.
        var parts = value.Split('@'); if (value.Length > 254 || parts.Length != 2 || parts[0].Length is 0 or > 64) return false;
        // Each local atom must be non-empty, so leading, trailing or doubled dots fail. Domain
        // labels must be 1 to 63 alphanumerics or hyphens, not starting or ending with a hyphen. A
        // single-label domain passes.
        return parts[0].Split('.').All(atom => Regex.IsMatch(atom, @"^[A-Za-z0-9!#$%&'*+\-=?^_`{|}~]+$", RegexOptions.CultureInvariant)) && parts[1].Split('.').All(label => label.Length is > 0 and <= 63 && !label.StartsWith('-') && !label.EndsWith('-') && Regex.IsMatch(label, "^[A-Za-z0-9-]+$", RegexOptions.CultureInvariant));
    }
    private static bool ValidProxy(string line)
    {
        string host, remainder;
        if (line.StartsWith('['))
        {
            // The IPv6 form needs "]:" after the address. Zone ids containing "%" are rejected
            // below.
            var end = line.IndexOf("]:", StringComparison.Ordinal);
            if (end < 0) return false;
            host = line[1..end];
            remainder = line[(end + 2)..];
            if (!IPAddress.TryParse(host, out var address) || address.AddressFamily != AddressFamily.InterNetworkV6 || host.Contains('%')) return false;
        }
        else
        {
            // An unbracketed host ends at the first colon, so a bare IPv6 address yields an
            // invalid host.
            var hostEnd = line.IndexOf(':');
            if (hostEnd < 0) return false;
            host = line[..hostEnd];
            remainder = line[(hostEnd + 1)..];
            var ipv4 = host.Split('.');
            if (!(ipv4.Length == 4 && ipv4.All(octet => Regex.IsMatch(octet, @"^(0|[1-9][0-9]{0,2})$") && byte.TryParse(octet, out _)))
                && !ValidProxyHostname(host))
                return false;
        }
        // The limit of 3 parts keeps any colons inside the password.
        var parts = remainder.Split(':', 3);
        // The port must be all digits, which rejects "+80", and lie between 1 and 65535. The
        // username must be non-blank, at most 1024 bytes, and free of control characters.
        if (parts.Length != 3 || !parts[0].All(char.IsAsciiDigit) || !ushort.TryParse(parts[0], out var port) || port == 0 || string.IsNullOrWhiteSpace(parts[1]) || Encoding.UTF8.GetByteCount(parts[1]) > 1024 || parts[1].Any(char.IsControl)) return false;
        return ValidSecret(parts[2]);
    }
    private static bool ValidProxyHostname(string value)
    {
        // One trailing dot is allowed. Requiring the last label to start with a letter rejects
        // "1.2.3.4.5".
        var host = value.EndsWith('.') ? value[..^1] : value;
        var labels = host.Split('.');
        return host.Length <= 253 && labels[^1].Length > 0 && char.IsAsciiLetter(labels[^1][0]) && labels.All(label => label.Length is > 0 and <= 63 && !label.StartsWith('-') && !label.EndsWith('-') && label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }
}
