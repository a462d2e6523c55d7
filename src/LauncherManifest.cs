/*
 * Plain data holder for a version, download URL, size, SHA-256 string, Authenticode requirement
 * and publisher thumbprints.
 */
using System;

namespace Obsidian
{
    internal sealed class LauncherManifest
    {
        internal Version Version;
        internal Uri Url;
        internal long Size;
        internal string Sha256;
        internal bool RequireAuthenticode;
        internal string[] PublisherThumbprints;
    }
}
