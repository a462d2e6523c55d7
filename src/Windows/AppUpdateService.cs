/*
 * Finds and fetches a required update for UpdateRequiredWindow. The release description at the
 * release address names the version, its notes and the installer's address, size and SHA-256.
 * CheckAsync returns it only when it is newer than the installed version. DownloadAsync writes the
 * installer to a new temporary file while hashing it, reports percent progress, and deletes the
 * file and throws IOException when its size or hash differs from the release's.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obsidian.Windows;

public sealed record AppRelease
{
    public string Version { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public Uri? InstallerUrl { get; init; }
    public long InstallerSize { get; init; }
    public string InstallerSha256 { get; init; } = "";

    /// <summary>
    /// The installer must come over https, with a positive size and a 64-character lowercase hex
    /// SHA-256.
    /// </summary>
    internal void Validate()
    {
        if (InstallerUrl is not { IsAbsoluteUri: true, Scheme: "https" } ||
            InstallerSize <= 0 ||
            !Regex.IsMatch(InstallerSha256, @"\A[a-f0-9]{64}\z"))
        {
            throw new InvalidDataException("The update service described an invalid release.");
        }
    }
}

public sealed class AppUpdateService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly Uri _releaseUrl;
    private readonly HttpClient _http;

    public AppUpdateService(Uri releaseUrl, HttpMessageHandler? handler = null)
    {
        _releaseUrl = releaseUrl;
        _http = new HttpClient(handler ?? new SocketsHttpHandler());
    }

    public string InstalledVersion => LauncherVersion.Display;

    /// <summary>
    /// Versions compare as four parts, so a release "1.2" equals an installed 1.2.0.0 and gives
    /// null.
    /// </summary>
    public async Task<AppRelease?> CheckAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(_releaseUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var release = await JsonSerializer.DeserializeAsync<AppRelease>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The update service described no release.");
        release.Validate();
        return UpdateSecurity.ParseVersion(release.Version) > LauncherVersion.Current ? release : null;
    }

    public async Task<string> DownloadAsync(AppRelease release, IProgress<int> progress, CancellationToken cancellationToken)
    {
        release.Validate();
        var path = Path.Combine(Path.GetTempPath(), "obsidian-setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using var response = await _http.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // A body longer than the release says is refused before more of it is kept.
                    if (total > release.InstallerSize) throw new IOException("The installer is larger than the release describes.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    progress.Report((int)(total * 100 / release.InstallerSize));
                }
                if (total != release.InstallerSize || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != release.InstallerSha256)
                    throw new IOException("The installer does not match the release.");
            }
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
