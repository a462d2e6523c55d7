/*
 * Downloads a manifest and its detached signature, checks the signature, then parses and validates
 * the manifest into stored hashes. The stored hashes are then used in two ways: DownloadFiles and
 * DownloadSyncOptions fetch a fixed file and accept it only if its hash matches, and OptionalHash
 * returns the expected hash for a relative path. RelativePath normalizes paths for parsing, URL
 * building and lookup, so all three agree on one form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Obsidian
{
    /// <summary>Подписанный манифест файлов клиента; тот же ответ задаёт хэш каждого файла.</summary>
    internal sealed class ClientManifest
    {
        private readonly string filesHash, syncHash;
        private readonly Dictionary<string, string> optionalHashes;
        internal string Version { get; }
        private ClientManifest(string version, string filesHash, string syncHash,
                               Dictionary<string, string> optionalHashes)
        {
            Version = version;
            this.filesHash = filesHash;
            this.syncHash = syncHash;
            this.optionalHashes = optionalHashes;
        }
        internal static async Task<ClientManifest> Download()
        {
            var data = UpdateSecurity.DownloadSmall(DownloadUri(".security.json"), 32 * 1024);
            var signature = UpdateSecurity.DownloadSmall(DownloadUri(".security.json.sig"), 384);
            // Both requests start before either is awaited, so they run concurrently.
            await Task.WhenAll(data, signature).ConfigureAwait(false);
            return Verify(data.Result, signature.Result);
        }
        private static ClientManifest Verify(byte[] data, byte[] signature)
        {
            // The signature is checked before the bytes are decoded or parsed, and the decoder
            // throws on invalid UTF-8.
            UpdateSecurity.VerifySignedData(data, signature);
            var manifest = UpdateSecurity.JsonObject(new UTF8Encoding(false, true).GetString(data));
            // The version is range-checked as a long before the int cast below, so the cast cannot
            // overflow; for example, 3000000000 is rejected here.
            if ((int?)manifest["schema"] != 1 || manifest["version"]?.Type != JTokenType.Integer ||
                (long)manifest["version"] < 1 || (long)manifest["version"] > int.MaxValue ||
                !(manifest["optional"] is JObject optional))
                throw new InvalidDataException("Некорректный манифест файлов клиента.");
            return new ClientManifest(((int)manifest["version"]).ToString(CultureInfo.InvariantCulture),
                ReadHash(manifest["files_sha256"]), ReadHash(manifest["sync_sha256"]),
                optional.Properties().ToDictionary(p => RelativePath(p.Name), p => ReadHash(p.Value),
                                                   StringComparer.OrdinalIgnoreCase));
        }
        private static string ReadHash(JToken token)
        {
            // Only 64 lowercase hex characters pass, and \z (unlike $) also rejects a trailing
            // newline.
            if (token == null || token.Type != JTokenType.String ||
                !Regex.IsMatch((string)token, @"\A[0-9a-f]{64}\z")) throw new InvalidDataException(
                    "Некорректный SHA-256 в манифесте клиента.");
            return (string)token;
        }
        internal static string RelativePath(string path) {
            // Null becomes an empty string, which yields one empty part and is rejected. A
            // leading, doubled or trailing slash also leaves an empty part, and "." or ".." end
            // with a dot, so all of these fail.
            string[] parts = (path ?? "").Replace('\\', '/').Split('/');
            if (parts.Any(string.IsNullOrWhiteSpace) ||
                parts.Any(part => part.EndsWith(".", StringComparison.Ordinal) ||
                part.EndsWith(" ", StringComparison.Ordinal) ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part.Split('.')[0].TrimEnd(),
                              @"\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                throw new InvalidDataException("Недопустимый путь в манифесте клиента.");
            return string.Join("/", parts);
        }
        internal static Uri DownloadUri(string path) => new Uri(Properties.Settings.Default.serverAddress + "client/" +
            string.Join("/", RelativePath(path).Split('/').Select(Uri.EscapeDataString)));
        internal Task<string> DownloadFiles() => DownloadVerified(".hash", filesHash);
        internal Task<string> DownloadSyncOptions() => DownloadVerified(".syncOptions", syncHash);
        private static async Task<string> DownloadVerified(string path, string expectedHash)
        {
            byte[] file = await UpdateSecurity.DownloadSmall(DownloadUri(path), 8 * 1024 * 1024)
                .ConfigureAwait(false);
            // The hash covers the raw bytes, including any byte-order mark that is stripped
            // afterwards.
            if (!UpdateSecurity.Hash(file).Equals(expectedHash, StringComparison.Ordinal))
                throw new InvalidDataException("Файл «" + path + "» не совпадает с подписанным манифестом клиента.");
            return new UTF8Encoding(false, true).GetString(file).TrimStart('\uFEFF');
        }
        internal string OptionalHash(string link)
        {
            // The link goes through the same normalization as the keys, so case and slash
            // direction do not matter, and an invalid link throws before the lookup.
            if (!optionalHashes.TryGetValue(RelativePath(link), out string hash))
                throw new InvalidDataException("Дополнительный файл отсутствует в подписанном манифесте клиента.");
            return hash;
        }
    }
}
