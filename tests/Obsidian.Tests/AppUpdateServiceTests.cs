/*
 * Tests the update service through a fake handler that answers the release address with a release
 * description built from a version and hash, and any other address with the installer bytes. Each
 * test runs CheckAsync, then DownloadAsync when a release comes back, and checks the written file,
 * the progress reports, or that a refused download leaves no new installer file in the temporary
 * folder.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Obsidian.Windows;
using Xunit;

namespace Obsidian.Tests;

/// <summary>The update service behind UpdateRequiredWindow.</summary>
public sealed class AppUpdateServiceTests
{
    /// <summary>
    /// The bytes are random on each run, so the expected hash is always computed from them.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);
    private static readonly Uri ReleaseUrl = new("https://updates.test/obsidian/release.json");

    private static AppUpdateService Service(string version, string sha256) => new(ReleaseUrl, new FakeHandler((request, _) =>
        request.RequestUri == ReleaseUrl
            ? FakeHandler.Json($$"""
                {"version":"{{version}}","releaseNotes":"Fixes.","installerUrl":"https://updates.test/obsidian/setup.exe",
                 "installerSize":{{Installer.Length}},"installerSha256":"{{sha256}}"}
                """)
            : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) }));

    /// <summary>
    /// An unchanged list after a refused download shows the service deleted its file.
    /// </summary>
    private static string[] LeftInstallers() => Directory.GetFiles(Path.GetTempPath(), "obsidian-setup-*.exe");

    private sealed class Recorded : IProgress<int>
    {
        internal List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task ANewerReleaseIsDownloadedAndVerified()
    {
        var service = Service("99.1", UpdateSecurity.Hash(Installer));
        var release = await service.CheckAsync(CancellationToken.None);
        Assert.Equal("99.1", release!.Version);

        var progress = new Recorded();
        var path = await service.DownloadAsync(release, progress, CancellationToken.None);
        try
        {
            Assert.Equal(Installer, File.ReadAllBytes(path));
            Assert.Equal(100, progress.Values[^1]);
            // Sorting leaves the list as it was only when progress never went down.
            Assert.Equal(progress.Values.Order(), progress.Values);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task TheInstalledVersionGivesNoRelease()
    {
        // An equal version gives null before any download, so the hash is never checked.
        var service = Service(LauncherVersion.Display, new string('a', 64));
        Assert.Null(await service.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AnInstallerWithAnotherHashIsRefusedAndRemoved()
    {
        // Sixty-four 'a' characters pass Validate but differ from the real hash, so DownloadAsync
        // fails at its final comparison.
        var service = Service("99.1", new string('a', 64));
        var release = await service.CheckAsync(CancellationToken.None);
        var before = LeftInstallers();

        await Assert.ThrowsAsync<IOException>(() => service.DownloadAsync(release!, new Recorded(), CancellationToken.None));
        Assert.Equal(before, LeftInstallers());
    }
}
