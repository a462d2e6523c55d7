/*
 * Keeps one password per nickname as a DPAPI blob under local application data, encrypted for the
 * current Windows user. Read and Save both map the nickname to a file path first and do nothing
 * when no path results. Storage-class errors become a null result or a silent no-op, while any
 * other exception still propagates.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Obsidian
{
    // A small encrypted blob, readable only by this Windows account. Storage
    // failures are swallowed.
    internal static class ClubCredentials
    {
        private static string FileFor(string nickname)
        {
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // Nicknames must be 3 to 16 ASCII letters, digits or underscores, which keeps
            // separators and dots out of the file name. Lowercasing makes Steve and steve share
            // one file.
            if (string.IsNullOrWhiteSpace(local) || !Regex.IsMatch(nickname ?? "", @"\A[A-Za-z0-9_]{3,16}\z"))
                return null;
            return Path.Combine(local, "QUALAFEN", "Obsidian", "club-credentials", nickname.ToLowerInvariant() + ".dpapi");
        }

        internal static string Read(string nickname)
        {
            try
            {
                var path = FileFor(nickname);
                // A file over 16384 bytes, or a decrypted payload that is empty or over 128 bytes,
                // counts as absent. The plaintext buffer is zeroed once it has been decoded.
                if (path == null || !File.Exists(path) || new FileInfo(path).Length > 16384) return null;
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                try { return plain.Length == 0 || plain.Length > 128 ? null : Encoding.UTF8.GetString(plain); }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (Exception ex) when (StorageFailure(ex)) { return null; }
        }

        internal static void Save(string nickname, string password)
        {
            var plain = Encoding.UTF8.GetBytes(password);
            string temp = null;
            try
            {
                var path = FileFor(nickname);
                if (path == null) return;
                var directory = Path.GetDirectoryName(path);
                Directory.CreateDirectory(directory);
                temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                // The new blob is fully written to a temporary file before it replaces or becomes
                // the target. The finally block then deletes the temporary file if the swap did
                // not happen.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            catch (Exception ex) when (StorageFailure(ex)) { }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                if (temp != null) { try { File.Delete(temp); } catch (Exception ex) when (StorageFailure(ex)) { } }
            }
        }

        private static bool StorageFailure(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException
                || error is SecurityException || error is CryptographicException || error is ArgumentException;
        }
    }
}
