using System;
using System.Diagnostics;
using System.Reflection;

namespace Obsidian
{
    internal static class LauncherVersion
    {
        internal static readonly Version Current = Version.Parse(
            Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
        internal static string Display { get { return Current.Build == 0 && Current.Revision == 0 ? Current.ToString(2) : Current.ToString(4); } }
        internal static Version Read(string path)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
