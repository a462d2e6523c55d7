/*
 * Prevents two launches of one game folder, finds a running game by its command line, and records
 * what happened when the game ends. RecordGameExit gathers the exit code and any HotSpot crash
 * summary. SaveGameExit then adds them to a short exit history and, if a matching capture session
 * record exists, writes a request file combining the two. Writes go through a temp file and a
 * replace, and paths that cross reparse points are skipped.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obsidian
{
    // Diagnostics are kept under the game directory.
    internal static class ClubDiagnostics
    {
        /// <summary>
        /// Holds a named mutex for one launch; the constructor throws if another holder owns it.
        /// Mutexes are thread-affine, so Dispose must run on the thread that built the guard.
        /// </summary>
        private sealed class LaunchGuard : IDisposable
        {
            private readonly Mutex mutex;
            internal LaunchGuard(string name)
            {
                mutex = new Mutex(false, name);
                bool owned;
                // A zero timeout never blocks, and a mutex left behind by a process that died
                // while holding it counts as acquired.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    mutex.Dispose();
                    throw new InvalidOperationException("Minecraft уже запускается другим окном Obsidian.");
                }
            }
            public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
        }

        internal static IDisposable AcquireLaunchGuard(string gamePath)
        {
            using (var sha = SHA256.Create())
            {
                // Hashing the full uppercased path maps different spellings of one folder to one
                // mutex. The Local prefix scopes the mutex to the session, and 24 hex characters
                // keep 96 bits of the hash.
                var key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(gamePath).ToUpperInvariant()))).Replace("-", "");
                return new LaunchGuard("Local\\QUALAFEN-GameLaunch-" + key.Substring(0, 24));
            }
        }

        internal static string CommandGamePath(string command)
        {
            // Takes the --gameDir value either quoted or as a single unquoted token, so an
            // unquoted path containing spaces stops at the first space; --gameDir "D:\My Game\"
            // yields D:\My Game.
            var match = Regex.Match(command ?? "", @"(?:^|\s)--gameDir\s+(?:""([^""]+)""|(\S+))",
                RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            try
            {
                var value = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                return Path.GetFullPath(value).TrimEnd('\\', '/');
            }
            catch (ArgumentException) { return null; }
        }

        internal static Process FindRunningGame(string gamePath)
        {
            var expected = Path.GetFullPath(gamePath).TrimEnd('\\', '/');
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='java.exe' OR Name='javaw.exe'"))
                {
                    // The WMI query gives up after three seconds, and WMI, access or COM errors
                    // make the search report no running game.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                    using (var processes = searcher.Get())
                        foreach (ManagementObject item in processes) using (item)
                        {
                            if (!string.Equals(CommandGamePath((string)item["CommandLine"]),
                                expected, StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                // A process that exits between the query and this lookup throws
                                // ArgumentException and is skipped.
                                var process = Process.GetProcessById(Convert.ToInt32(item["ProcessId"]));
                                if (!process.HasExited) return process;
                            }
                            catch (ArgumentException) { }
                        }
                }
            }
            catch (ManagementException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Runtime.InteropServices.COMException) { }
            return null;
        }

        internal static void RecordGameExit(Process process, string gamePath, DateTime startedUtc)
        {
            var exitedUtc = DateTime.UtcNow;
            try { exitedUtc = process.ExitTime.ToUniversalTime(); } catch (Exception) { }
            // A start time of DateTime.MinValue means unknown: it is stored as null here and turns
            // off both the crash-file search and the session match.
            var status = new JObject { ["state"] = "process_exited", ["source"] = "obsidian_launcher",
                ["launcher_version"] = LauncherVersion.Display, ["game_pid"] = process.Id,
                ["started_at"] = startedUtc == DateTime.MinValue ? null : startedUtc.ToString("o"),
                ["at"] = exitedUtc.ToString("o") };
            try
            {
                var code = process.ExitCode;
                status["exit_code"] = code;
                // The hex form shows the code as an unsigned 32-bit value, so -1 becomes FFFFFFFF.
                status["exit_code_hex"] = ((uint)code).ToString("X8", CultureInfo.InvariantCulture);
            }
            catch (Exception) { status["exit_code_unavailable"] = true; }
            status["jvm_error"] = ReadJvmError(gamePath, process.Id, startedUtc);
            SaveGameExit(gamePath, startedUtc, exitedUtc, status);
        }

        private static bool PlainPath(string path)
        {
            // Walks from the path up to the drive root and rejects it if any existing level is a
            // junction or symbolic link; levels that do not exist yet pass.
            for (var node = new DirectoryInfo(path); node != null; node = node.Parent)
                if (node.Exists && (node.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            return true;
        }

        private static void WriteJson(string path, JToken value)
        {
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Diagnostic file is a reparse point");
            var temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temp, value.ToString(Formatting.None), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        // Reads the first 4 KB of a HotSpot error file written since the game
        // started and returns its matching summary lines and a hash of that prefix.
        private static JObject ReadJvmError(string gamePath, int pid, DateTime startedUtc)
        {
            if (startedUtc == DateTime.MinValue) return null;
            // Searches the game folder first and then the temp folder. The first file that passes
            // the checks decides the result, and an I/O or access error moves on to the next
            // folder.
            foreach (var directory in new[] { Path.GetFullPath(gamePath), Path.GetTempPath() })
            {
                try
                {
                    if (!PlainPath(directory)) continue;
                    var path = Path.Combine(directory, "hs_err_pid" + pid + ".log");
                    var info = new FileInfo(path);
                    // A file written before the launch started is ignored even if its name carries
                    // this process id.
                    if (!info.Exists || info.LastWriteTimeUtc < startedUtc
                        || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var bytes = new byte[4096];
                    int read;
                    using (var stream = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) read = stream.Read(bytes, 0, bytes.Length);
                    var summary = new JArray();
                    foreach (var line in Encoding.UTF8.GetString(bytes, 0, read).Split('\n'))
                    {
                        if (!Regex.IsMatch(line, @"^#\s+(A fatal error|EXCEPTION_|SIG|Internal Error|JRE version:|Java VM:|Problematic frame:|[CJjVv]\s+\[|There is insufficient memory|Native memory allocation)"))
                            continue;
                        // Each kept line is trimmed at the end and cut to 240 characters, and no
                        // more than 12 lines are kept.
                        summary.Add(line.TrimEnd().Substring(0, Math.Min(240, line.TrimEnd().Length)));
                        if (summary.Count == 12) break;
                    }
                    using (var sha = SHA256.Create())
                        return new JObject { ["file"] = info.Name, ["bytes"] = info.Length,
                            ["modified_at"] = info.LastWriteTimeUtc.ToString("o"),
                            ["prefix_sha256"] = BitConverter.ToString(sha.ComputeHash(bytes, 0, read)).Replace("-", "")
                                .ToLowerInvariant(), ["summary"] = summary };
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        private static void SaveGameExit(string gamePath, DateTime startedUtc, DateTime endedUtc, JObject status)
        {
            var folder = Path.Combine(Path.GetFullPath(gamePath), "logs", "vr-diagnostics");
            var capture = Path.Combine(folder, "capture");
            if (!PlainPath(capture)) return;
            Directory.CreateDirectory(capture);
            var history = Path.Combine(folder, "launcher-exits.json");
            var exits = new JArray();
            if (File.Exists(history))
            {
                if ((File.GetAttributes(history) & FileAttributes.ReparsePoint) != 0) return;
                // A history of 64 KB or more stays an empty array, and one that fails to parse is
                // replaced by one.
                if (new FileInfo(history).Length < 65536) try { exits = JArray.Parse(File.ReadAllText(history)); }
                    catch (JsonException) { }
            }
            // The key joins the pid with the start tick count, so a second call for the same
            // process adds no second history entry.
            var key = (int)status["game_pid"] + "|" + startedUtc.Ticks;
            if (!exits.OfType<JObject>().Any(h => (string)h["process_key"] == key))
            {
                status["process_key"] = key;
                exits.Add(status.DeepClone());
                // The oldest entries are dropped until at most 8 remain and the compact JSON fits
                // in 60000 bytes, but the newest entry is always kept.
                while (exits.Count > 8 || (exits.Count > 1 && Encoding.UTF8.GetByteCount(
                    exits.ToString(Formatting.None)) > 60000)) exits.RemoveAt(0);
                WriteJson(history, exits);
            }
            var path = Path.Combine(capture, "session.json");
            // A session file is used only when the start time is known and the file is a regular
            // file of at most 100000 bytes.
            if (startedUtc == DateTime.MinValue || !File.Exists(path) || new FileInfo(path).Length > 100000
                || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            JObject session;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path)))
                    { DateParseHandling = DateParseHandling.None })
                    session = JObject.Load(reader);
            }
            catch (JsonException) { return; }
            // Fractions longer than seven digits are cut to seven before the zone marker, so
            // .12345678Z becomes .1234567Z. A missing value becomes an empty string, which fails
            // to parse and ends the method.
            var occurred = Regex.Replace((string)session["occurred_at"] ?? "", @"(\.\d{7})\d+(?=Z|[+-])", "$1");
            // Only a session record of this game process that falls within its
            // lifetime is published with the exit status.
            if ((int?)session["environment"]?["process_id"] != (int)status["game_pid"]
                || !DateTimeOffset.TryParse(occurred, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var occurredUtc)
                || occurredUtc.UtcDateTime < startedUtc || occurredUtc.UtcDateTime > endedUtc) return;
            var root = new JObject();
            // Only these fields are copied, and a record without a username or installation_id
            // produces no request.
            foreach (var name in new[] { "schema", "installation_id", "connection_id", "username", "server", "connected_at", "environment" })
                if (session[name] != null) root[name] = session[name].DeepClone();
            if (string.IsNullOrEmpty((string)root["username"]) || root["installation_id"] == null) return;
            root["kind"] = "network_capture"; root["trigger"] = "launcher_game_exit";
            root["occurred_at"] = endedUtc.ToString("o"); root["context_occurred_at"] = (string)session["occurred_at"];
            root["reason"] = "process_exited"; root["exception_type"] = "";
            var request = new JObject { ["event"] = root, ["status"] = status };
            if (Encoding.UTF8.GetByteCount(request.ToString(Formatting.None)) > 105000) return;
            string digest;
            // The ready-file name comes from the SHA-256 of the process key, so one exit always
            // maps to one file and an existing file is not rewritten.
            using (var sha = SHA256.Create()) digest = BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            var ready = Path.Combine(capture, digest + "-launcher-exit.ready.json");
            if (!File.Exists(ready)) WriteJson(ready, request);
            // Only the 8 most recently written ready files are kept; older regular files are
            // deleted and reparse points are left in place.
            foreach (var item in new DirectoryInfo(capture).GetFiles("*-launcher-exit.ready.json")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(8))
                if ((item.Attributes & FileAttributes.ReparsePoint) == 0) item.Delete();
        }

        internal static void RecordCaptureFailure(int gameProcessId, string gamePath,
            string state, string detail)
        {
            // Writes the status through a fixed-name temp file that replaces or becomes
            // status.json; helper_pid is always 0 here.
            var folder = Path.Combine(Path.GetFullPath(gamePath), "logs", "vr-diagnostics", "capture");
            Directory.CreateDirectory(folder);
            var status = new JObject { ["state"] = state, ["detail"] = detail,
                ["game_pid"] = gameProcessId, ["helper_pid"] = 0,
                ["helper_version"] = LauncherVersion.Display,
                ["at"] = DateTime.UtcNow.ToString("o") };
            var temporary = Path.Combine(folder, "launcher-status.tmp");
            File.WriteAllText(temporary, status.ToString(Formatting.None), new UTF8Encoding(false));
            var destination = Path.Combine(folder, "status.json");
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }

        internal static Process StartPacketCapture(int gameProcessId, string gamePath)
        {
            // The capture helper requires administrator rights.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Throws instead of starting the helper when the current token is not in the
                // Administrators role, for example when the launcher runs without elevation.
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Obsidian не получил административные права при запуске.");
            }
            return Process.Start(CaptureStartInfo(gameProcessId, gamePath));
        }

        internal static ProcessStartInfo CaptureStartInfo(int gameProcessId, string gamePath)
        {
            var diagnostics = Path.Combine(Path.GetFullPath(gamePath), "logs", "vr-diagnostics");
            UpdateSecurity.SafePath(diagnostics);
            Directory.CreateDirectory(diagnostics);
            // Starts this same executable with the game pid and the quoted diagnostics folder,
            // matching the three-argument --capture-helper form that App checks at startup.
            return LauncherUpdater.Child(LauncherUpdater.Executable,
                "--capture-helper " + gameProcessId + " " + LauncherUpdater.Quote(diagnostics));
        }
    }
}
