/*
 * Checks and writes shared by the self-update and the signed downloads. Paths are refused when
 * they cross a reparse point, update folders and files get a protected DACL for the current user,
 * Administrators and SYSTEM only, and downloads are bounded GETs without redirects. Signed data is
 * verified with the public half of the release key (RSA-3072, SHA-256, PKCS#1 v1.5) before it is
 * parsed, and an executable must match its manifest's size, SHA-256 and, when required, a trusted
 * Authenticode signature from one of the listed publishers. Refused input throws
 * InvalidDataException, which is not an IOException; refused paths and folders throw IOException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Security.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obsidian
{
    internal static class UpdateSecurity
    {
        /// <summary>
        /// SubjectPublicKeyInfo of the release key; its private half is kept outside the
        /// repository.
        /// </summary>
        private const string ReleaseKey =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA06g+9NN4/JbEONH+25SevkJg+xqkpaPTJ8A0lJJwIC2XGlxRp4In" +
            "NXtVZzXwxoOyHQNpm1IEj8utphAHhLci8L7LK774DIasR0JTf39/bqaCRa7+jnHvYWxP9jPFuUJu01WSDjdu1biwe0pQ6S/M" +
            "9+1efcfSvooNKVUzmX3n/r1/d+HP+Vk8DHuz4eDUzb365zC6ok9LAYlo81MhI/JhGv8ebBfU2WNgDPBkR+sRezt7auiil6ea" +
            "DrxULdL3hTJk2Is1Nh63RvVvUbc9B3f/3cgmGwPChmP9P11KN6xkbPaOaEBY7ddfR4PWlV8Xpq0s/aphYrPdmTD7C4HNv8so" +
            "TGfUKgZscVinUF7phCdQfITTAtMimHK8jJko7tkbahse8N1wf/2lYfJAfYpX7+1BKZ671vVvMbt5e4IzTS4ix8qM67iqSVEp" +
            "xpTUt45DIdaNhyzCeJRREaAjihYJv26FknbKwEZoC4H7lWRuYunqRp52DcB9iKeYUCpCpfiB71MJAgMBAAE=";

        internal static bool IsElevated => Environment.IsPrivilegedProcess;

        /// <summary>
        /// SHA-256 as 64 lowercase hex characters.
        /// </summary>
        internal static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        internal static string FileHash(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return StreamHash(stream);
        }

        private static string StreamHash(Stream stream) => Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

        /// <summary>
        /// Walks from the path up to the root; any existing level that is a junction or a link
        /// refuses the path, while levels that do not exist yet pass.
        /// </summary>
        internal static void SafePath(string path)
        {
            for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Путь обновления проходит через ссылку: " + current);
        }

        internal static void SafeFile(string path)
        {
            SafePath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("Файл обновления не найден.", path);
        }

        /// <summary>
        /// Elevated stages live under ProgramData, which every user can write otherwise, so the
        /// folder must be owned by a trusted account and gets a DACL that no one else is in.
        /// </summary>
        internal static void SecureDirectory(string path)
        {
            var directory = Directory.CreateDirectory(path);
            SafePath(path);
            TrustedOwner(directory.GetAccessControl());
            directory.SetAccessControl(Protected(new DirectorySecurity(), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit));
        }

        internal static void SecureFile(string path)
        {
            SafeFile(path);
            var file = new FileInfo(path);
            TrustedOwner(file.GetAccessControl());
            file.SetAccessControl(Protected(new FileSecurity(), InheritanceFlags.None));
        }

        internal static void ProtectedWrite(string path, byte[] bytes)
        {
            using (var stream = ProtectedStream(path, FileMode.Create)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }

        internal static void ProtectedCopy(string source, string destination)
        {
            SafeFile(source);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = ProtectedStream(destination, FileMode.Create)) { input.CopyTo(output); output.Flush(true); }
        }

        private static void TrustedOwner(FileSystemSecurity security)
        {
            if (!TrustedAccounts().Contains(security.GetOwner(typeof(SecurityIdentifier))))
                throw new IOException("Папка обновления принадлежит постороннему владельцу.");
        }

        private static SecurityIdentifier[] TrustedAccounts()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return new[] { identity.User, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                               new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) };
        }

        /// <summary>
        /// Turns inheritance off without keeping inherited entries and gives each trusted account
        /// full control.
        /// </summary>
        private static T Protected<T>(T security, InheritanceFlags inheritance) where T : FileSystemSecurity
        {
            security.SetAccessRuleProtection(true, false);
            foreach (var account in TrustedAccounts())
                security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// The DACL is set by path right after the file is opened, before any byte is written.
        /// </summary>
        private static FileStream ProtectedStream(string path, FileMode mode)
        {
            SafePath(path);
            var stream = new FileStream(path, mode, FileAccess.Write, FileShare.None);
            try { new FileInfo(path).SetAccessControl(Protected(new FileSecurity(), InheritanceFlags.None)); return stream; }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Exactly one JSON object: dates stay strings, and duplicate names, other values or
        /// trailing content are refused.
        /// </summary>
        internal static JObject JsonObject(string text)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None })
                {
                    var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    if (reader.Read()) throw new InvalidDataException("Лишние данные после объекта JSON.");
                    return value;
                }
            }
            catch (JsonException ex) { throw new InvalidDataException("Некорректный JSON.", ex); }
        }

        /// <summary>
        /// Two to four ASCII-digit parts; missing parts read as zero, so "1.2" and "1.2.0.0" are
        /// the same version as the four-part file versions they are compared with.
        /// </summary>
        internal static Version ParseVersion(string value)
        {
            if (!Regex.IsMatch(value ?? "", @"\A[0-9]{1,9}(\.[0-9]{1,9}){1,3}\z"))
                throw new InvalidDataException("Некорректная версия Obsidian.");
            var version = Version.Parse(value);
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>
        /// A GET without redirects; any status other than 200 is refused, 4xx and 5xx as a
        /// WebException that carries the response.
        /// </summary>
        private static async Task<HttpWebResponse> Get(Uri uri, long maxBytes, string authorization)
        {
            var request = WebRequest.CreateHttp(uri);
            request.AllowAutoRedirect = false;
            if (authorization != null) request.Headers[HttpRequestHeader.Authorization] = authorization;
            var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK && response.ContentLength <= maxBytes) return response;
            response.Dispose();
            throw new InvalidDataException("Сервер обновлений вернул неожиданный ответ.");
        }

        /// <summary>
        /// Copies at most maxBytes; one byte more is refused whatever the server declared. The
        /// reads resume on the caller's context, where progress may update a window.
        /// </summary>
        private static async Task CopyBounded(Stream input, Stream output, long maxBytes, Action<long> progress)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maxBytes) throw new InvalidDataException("Ответ сервера больше допустимого размера.");
                output.Write(buffer, 0, read);
                progress?.Invoke(total);
            }
        }

        internal static async Task<byte[]> DownloadSmall(Uri uri, int maxBytes, string authorization = null)
        {
            using (var response = await Get(uri, maxBytes, authorization).ConfigureAwait(false))
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                await CopyBounded(input, output, maxBytes, null).ConfigureAwait(false);
                return output.ToArray();
            }
        }

        internal static async Task DownloadExecutable(LauncherManifest manifest, string path, Action<string> status)
        {
            using (var response = await Get(manifest.Url, manifest.Size, null))
            using (var input = response.GetResponseStream())
            using (var output = ProtectedStream(path, FileMode.CreateNew))
            {
                long shown = -1;
                await CopyBounded(input, output, manifest.Size, total =>
                {
                    if (total * 100 / manifest.Size == shown) return;
                    shown = total * 100 / manifest.Size;
                    status("Загрузка обновления Obsidian: " + shown + "%");
                });
                output.Flush(true);
            }
        }

        internal static void VerifySignedData(byte[] data, byte[] signature)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ReleaseKey), out _);
                if (data == null || signature == null || signature.Length != 384 ||
                    !rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("Подпись данных обновления не подтверждена.");
            }
        }

        internal static LauncherManifest VerifyManifest(byte[] bytes, byte[] signature)
        {
            VerifySignedData(bytes, signature);
            var json = JsonObject(new UTF8Encoding(false, true).GetString(bytes));
            string Text(string name) => json[name]?.Type == JTokenType.String ? (string)json[name] : null;
            var thumbprints = json["publisher_thumbprints"] as JArray;
            if (!Uri.TryCreate(Text("url"), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps ||
                json["size"]?.Type != JTokenType.Integer || (long)json["size"] <= 0 ||
                !Regex.IsMatch(Text("sha256") ?? "", @"\A[a-f0-9]{64}\z") ||
                json["require_authenticode"]?.Type != JTokenType.Boolean || thumbprints == null ||
                thumbprints.Any(item => item.Type != JTokenType.String || !Regex.IsMatch((string)item, @"\A[A-Fa-f0-9]{40}\z")) ||
                (bool)json["require_authenticode"] && thumbprints.Count == 0)
                throw new InvalidDataException("Некорректный манифест обновления Obsidian.");
            return new LauncherManifest
            {
                Version = ParseVersion(Text("version")), Url = url, Size = (long)json["size"], Sha256 = Text("sha256"),
                RequireAuthenticode = (bool)json["require_authenticode"],
                PublisherThumbprints = thumbprints.Select(item => (string)item).ToArray()
            };
        }

        /// <summary>
        /// The signed manifest of one released version, used to confirm the installed file.
        /// </summary>
        internal static async Task<LauncherManifest> ReleaseManifest(Version version)
        {
            string file = "releases/" + version + "/launcher.json";
            var data = await DownloadSmall(new Uri(LauncherUpdater.BaseUrl(file)), 32768);
            var signature = await DownloadSmall(new Uri(LauncherUpdater.BaseUrl(file + ".sig")), 384);
            var manifest = VerifyManifest(data, signature);
            if (manifest.Version != version) throw new InvalidDataException("Манифест выпуска относится к другой версии.");
            return manifest;
        }

        internal static void VerifyExecutable(string path, LauncherManifest manifest)
        {
            SafeFile(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length != manifest.Size || StreamHash(stream) != manifest.Sha256)
                    throw new InvalidDataException("Файл Obsidian не совпадает с подписанным манифестом.");
                stream.Position = 0;
                if (manifest.RequireAuthenticode) VerifyPublisher(stream, manifest);
            }
        }

        /// <summary>
        /// Kept apart from VerifyExecutable: the Authenticode library exists only on Windows, and
        /// this method is compiled only when a manifest asks for it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void VerifyPublisher(FileStream stream, LauncherManifest manifest)
        {
            var signature = FileSignatureInfo.GetFromFileStream(stream);
            if (signature.State != SignatureState.SignedAndTrusted || signature.SigningCertificate == null ||
                !manifest.PublisherThumbprints.Contains(signature.SigningCertificate.Thumbprint, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("Подпись издателя Obsidian не подтверждена.");
        }
    }
}
