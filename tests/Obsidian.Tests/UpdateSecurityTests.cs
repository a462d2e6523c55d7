/*
 * Checks UpdateSecurity against fixture files beside the test binaries: a signed manifest and the
 * payload it describes, single-byte and truncation tampering, strict version and JSON parsing, and
 * fetching from a loopback HttpListener. The Settings collection keeps the test that swaps
 * Settings.Default.serverAddress from running at the same time as other tests in that collection.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Obsidian;
using Obsidian.Properties;
using Xunit;

namespace Obsidian.Tests;

/// <summary>The signed release manifest, the executable check and the bounded download.</summary>
[Collection("Settings")]
public sealed class UpdateSecurityTests
{
    private static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fixtures", name));

    /// <summary>
    /// Flips the lowest bit of one byte in a copy, so the data and signature arrays stay intact for
    /// the later calls that reuse them.
    /// </summary>
    private static byte[] Flipped(byte[] bytes, int index)
    {
        var copy = (byte[])bytes.Clone();
        copy[index] ^= 1;
        return copy;
    }

    [Fact]
    public void ASignedManifestAndItsPayloadPass()
    {
        var manifest = UpdateSecurity.VerifyManifest(Fixture("launcher.json"), Fixture("launcher.json.sig"));
        Assert.Equal(new Version(1, 2, 0, 0), manifest.Version);
        // 64 is the length the payload must have; the 63-byte copy below is refused.
        Assert.Equal(64, manifest.Size);
        Assert.False(manifest.RequireAuthenticode);

        UpdateSecurity.VerifyExecutable(Path.Combine(AppContext.BaseDirectory, "Fixtures", "payload.bin"), manifest);
    }

    [Fact]
    public void AFlippedByteInManifestSignatureOrPayloadIsRefused()
    {
        var data = Fixture("launcher.json");
        var signature = Fixture("launcher.json.sig");
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyManifest(Flipped(data, 20), signature));
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyManifest(data, Flipped(signature, 100)));
        // A signature cut to its first 383 bytes is refused just like a corrupted one.
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyManifest(data, signature[..383]));

        var manifest = UpdateSecurity.VerifyManifest(data, signature);
        var folder = Directory.CreateTempSubdirectory("obsidian-payload-").FullName;
        var payload = Path.Combine(folder, "Obsidian.exe");
        File.WriteAllBytes(payload, Flipped(Fixture("payload.bin"), 10));
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyExecutable(payload, manifest));
        File.WriteAllBytes(payload, Fixture("payload.bin")[..63]);
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.VerifyExecutable(payload, manifest));
        File.Delete(payload);
        // A missing file surfaces as FileNotFoundException rather than InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => UpdateSecurity.VerifyExecutable(payload, manifest));
        Directory.Delete(folder);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1")]
    [InlineData("1.2.3.4.5")]
    [InlineData("1.2\n")]
    [InlineData("1.\u0663")]
    public void ParseVersionRefusesAnythingButTwoToFourNumericParts(string? value)
    {
        // Cases are null, one part, five parts, a trailing newline and a non-ASCII Unicode digit
        // that char.IsDigit would accept, each of which must be refused.
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.ParseVersion(value));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("[]")]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("{\"a\":1} {}")]
    [InlineData("{\"a\":1")]
    public void JsonObjectRefusesAnythingButOneObject(string? text)
    {
        // Refused cases: null, a top-level array, a repeated key, a second value after the object,
        // and an unterminated object.
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.JsonObject(text));
    }

    [Fact]
    public void JsonObjectKeepsDatesAsText()
    {
        // The value comes back as the exact string it was, not turned into a date.
        Assert.Equal("2026-01-02T03:04:05Z", (string)UpdateSecurity.JsonObject("{\"at\":\"2026-01-02T03:04:05Z\"}")["at"]);
    }

    /// <summary>An HttpListener on a free port of 127.0.0.1, and its address ending in '/'.</summary>
    private static HttpListener Listen(out string prefix)
    {
        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task ReleaseManifestIsReadFromTheConfiguredServerAndMustBeOfTheAskedVersion()
    {
        using var listener = Listen(out var prefix);
        var server = Task.Run(async () =>
        {
            // Serves four requests, a manifest and its signature for each of the two versions
            // asked below; any other path gets 404 with an empty body.
            for (var served = 0; served < 4; served++)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url.AbsolutePath;
                var body = Fixture(path.EndsWith(".sig") ? "launcher.json.sig" : "launcher.json");
                if (!path.StartsWith("/updater/releases/1.2.0.0/") && !path.StartsWith("/updater/releases/1.3.0.0/")) (context.Response.StatusCode, body) = (404, []);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var saved = Settings.Default.serverAddress;
        // ReleaseManifest reads its server from this setting, so it is pointed at the listener
        // here and restored in finally.
        Settings.Default.serverAddress = prefix;
        try
        {
            Assert.Equal(new Version(1, 2, 0, 0), (await UpdateSecurity.ReleaseManifest(new Version(1, 2, 0, 0))).Version);
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateSecurity.ReleaseManifest(new Version(1, 3, 0, 0)));
        }
        finally
        {
            Settings.Default.serverAddress = saved;
        }
        // Returns only after all four requests were served, and rethrows anything the server task
        // hit.
        await server;
    }

    [Fact]
    public async Task DownloadSmallReturnsTheBodySendsAuthorizationAndRefusesErrorsAndOversizedBodies()
    {
        using var listener = Listen(out var prefix);
        string authorization = null;
        var server = Task.Run(async () =>
        {
            for (var served = 0; served < 3; served++)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"schema\":1}");
                // /feed records the Authorization header it receives, /denied answers 401, and any
                // other path sends 1025 zero bytes chunked, with no Content-Length, one byte over
                // the 1024 limit used below.
                if (context.Request.Url.AbsolutePath == "/feed") authorization = context.Request.Headers["Authorization"];
                else if (context.Request.Url.AbsolutePath == "/denied") { context.Response.StatusCode = 401; body = []; }
                else { context.Response.SendChunked = true; body = new byte[1025]; }
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // The 12-byte body is under the 1024-byte limit and comes back unchanged, and the given
        // header value is sent as Authorization.
        Assert.Equal("{\"schema\":1}", Encoding.UTF8.GetString(await UpdateSecurity.DownloadSmall(new Uri(prefix + "feed"), 1024, "Basic YWRtaW46cHc=")));
        Assert.Equal("Basic YWRtaW46cHc=", authorization);

        // An error status surfaces as WebException, whose response still carries the 401.
        var denied = await Assert.ThrowsAsync<WebException>(() => UpdateSecurity.DownloadSmall(new Uri(prefix + "denied"), 1024));
        Assert.Equal(HttpStatusCode.Unauthorized, (denied.Response as HttpWebResponse)?.StatusCode);

        // A chunked body gives no length up front, so the excess can only show while reading.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateSecurity.DownloadSmall(new Uri(prefix + "large"), 1024));
        await server;
    }
}
