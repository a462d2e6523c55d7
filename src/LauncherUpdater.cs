/*
 * Implements the launcher's self-update as a two-process handoff. Check runs in the installed
 * launcher and checks the signed manifest. It downloads and verifies the new executable into a
 * token-named stage folder and writes plan.json there. It then starts a staged copy of the new
 * executable and waits for that helper's readiness marker. Apply runs in that helper: it waits for
 * the old process to exit, swaps the file, and waits up to 60 seconds for the replacement to write
 * "ready" through ConfirmStartup. On any failure before that confirmation it restores the backup,
 * records a failure file that postpones the same release, and relaunches the restored executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace Obsidian
{
    internal static class LauncherUpdater
    {
        /// <summary>
        /// Elevated processes stage under the machine-wide application data folder and others under
        /// the per-user local folder, so both sides of an update must run with the same elevation
        /// to find the same stage.
        /// </summary>
        internal static readonly string StageRoot = UpdateSecurity.IsElevated
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obsidian", "Updates")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsidianUpdateStore", "Updates");
        /// <summary>
        /// Held in a static field so the single-instance mutex stays referenced for the life of the
        /// process.
        /// </summary>
        private static Mutex applicationMutex;
        internal static string ConfirmToken;
        internal static string Executable => Environment.ProcessPath;
        internal static bool SkipOnce;
        /// <summary>
        /// Builds one command-line argument using the Windows backslash rules: backslashes before a
        /// quote are doubled plus one, and trailing backslashes are doubled before the closing
        /// quote. For example, say "hi" becomes "say \"hi\"", and C:\a b\ becomes "C:\a b\\".
        /// </summary>
        internal static string Quote(string value)
        {
            var result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\') backslashes++;
                else
                {
                    if (character == '"') result.Append('\\', backslashes * 2 + 1).Append(character);
                    else result.Append('\\', backslashes).Append(character);
                    backslashes = 0;
                }
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }
        /// <summary>
        /// Starts a child with no shell and no window, in the executable's own folder, so relative
        /// lookups resolve beside it.
        /// </summary>
        internal static ProcessStartInfo Child(string exe, string arguments) => new ProcessStartInfo
        {
            FileName = exe, Arguments = arguments, UseShellExecute = false,
            CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(exe)
        };

        /// <summary>
        /// The mutex name comes from the first 24 characters of a hash of the upper-cased install
        /// folder, so copies in different folders do not block each other. WaitOne(0) never blocks,
        /// and an abandoned mutex still counts as acquired.
        /// </summary>
        internal static bool AcquireApplication()
        {
            string scope = UpdateSecurity.Hash(Encoding.UTF8.GetBytes(Path.GetDirectoryName(Executable).ToUpperInvariant()))
                .Substring(0, 24);
            applicationMutex = new Mutex(false, @"Local\Obsidian-Launcher-" + scope);
            try { return applicationMutex.WaitOne(0); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// The parent folder is secured before StageRoot itself.
        /// </summary>
        private static void EnsureStore()
        {
            UpdateSecurity.SecureDirectory(Path.GetDirectoryName(StageRoot));
            UpdateSecurity.SecureDirectory(StageRoot);
        }

        /// <summary>
        /// Only 32 lowercase hex characters (the GUID "N" form Check creates) are accepted, so a
        /// token can hold no separator or dot and the result is always a direct child of StageRoot.
        /// </summary>
        internal static string Stage(string token)
        {
            if (!Regex.IsMatch(token ?? "", "^[a-f0-9]{32}$")) throw new InvalidDataException("Неверный идентификатор обновления.");
            return Path.Combine(StageRoot, token);
        }
        /// <summary>
        /// In worker mode the running file must be the staged copy and its hash must equal
        /// worker_sha256. Otherwise the running file must be the plan's target, which is the
        /// installed executable launched for confirmation. Plans larger than 16384 bytes are
        /// rejected before parsing.
        /// </summary>
        internal static JObject ReadPlan(string token, bool worker)
        {
            EnsureStore(); string dir = Stage(token);
            UpdateSecurity.SecureDirectory(dir); string path = Path.Combine(dir, "plan.json");
            UpdateSecurity.SecureFile(path);
            if (new FileInfo(path).Length > 16384) throw new InvalidDataException("Слишком большой план обновления.");
            var plan = UpdateSecurity.JsonObject(File.ReadAllText(path));
            ValidateInstallPaths(plan);
            string target = (string)plan["target"];
            string expected = worker ? Path.Combine(dir, "Obsidian.exe") : target;
            if (!Executable.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Неверный процесс обновления.");
            if (worker)
            {
                UpdateSecurity.SecureFile(Executable);
                if (UpdateSecurity.FileHash(Executable) != (string)plan["worker_sha256"])
                    throw new InvalidDataException("Помощник обновления повреждён.");
            }
            return plan;
        }
        /// <summary>
        /// Both paths must already be absolute and normalized (GetFullPath returns them unchanged),
        /// must not be UNC, must have no colon after the drive letter, and must end in .exe. An
        /// in-place update also needs a 64-character lowercase hex original_sha256 that equals
        /// previous_sha256. A rename must stay in the same folder, target Obsidian.exe, and start
        /// from a legacy name.
        /// </summary>
        private static void ValidateInstallPaths(JObject plan)
        {
            string target = (string)plan["target"], original = (string)plan["original"];
            foreach (string value in new[] { original, target })
            {
                if (string.IsNullOrEmpty(value) || !Path.GetFullPath(value).Equals(value, StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith(@"\\", StringComparison.Ordinal) || value.IndexOf(':', 2) >= 0 ||
                    !Path.GetExtension(value).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Недопустимый путь замены Obsidian.");
                UpdateSecurity.SafePath(value);
            }
            if (original.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                string hash = (string)plan["original_sha256"];
                if (!Regex.IsMatch(hash ?? "", @"\A[a-f0-9]{64}\z") ||
                    hash != (string)plan["previous_sha256"])
                    throw new InvalidDataException("Не подтверждён файл установленного лаунчера.");
                return;
            }
            if (!Path.GetDirectoryName(target).Equals(Path.GetDirectoryName(original), StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(target).Equals("Obsidian.exe", StringComparison.OrdinalIgnoreCase) ||
                !IsLegacyLauncherName(Path.GetFileName(original)))
                throw new InvalidDataException("Недопустимый путь переноса Obsidian.");
        }
        /// <summary>
        /// Matches the bare name, a version with two to four parts, or a numbered copy:
        /// "Obsidian.exe", "Obsidian v1.2.exe" and "Obsidian (2).exe" pass, but "Obsidian v1.exe"
        /// does not.
        /// </summary>
        private static bool IsLegacyLauncherName(string name) =>
            Regex.IsMatch(name, @"^Obsidian(?: v\d+(?:\.\d+){1,3}| \(\d+\))?\.exe$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Returns true only when a verified helper has confirmed it is running, meaning the caller
        /// should exit so Apply can replace the file. A manual check ignores both SkipOnce and the
        /// failure postponement. Every failure is logged, deletes any stage already created, and
        /// returns false.
        /// </summary>
        internal static async Task<bool> Check(Action<string> status, bool manual = false)
        {
            if (SkipOnce && !manual) { status("Предыдущая версия Obsidian восстановлена"); return false; }
            status("Проверка обновлений Obsidian");
            string dir = null;
            try
            {
                using (var running = ClubDiagnostics.FindRunningGame(Properties.Settings.Default.gamePath))
                    if (running != null) { status("Обновление Obsidian будет доступно после закрытия Minecraft"); return false; }
                // The version is read from the unverified bytes only to build the signature
                // address. The comparison below uses the version from the manifest that
                // VerifyManifest returns, which is taken from the verified bytes.
                var manifestBytes = await UpdateSecurity.DownloadSmall(new Uri(BaseUrl("launcher.json")), 32768, null);
                string currentVersion = UpdateSecurity.ParseVersion((string)UpdateSecurity.JsonObject(new UTF8Encoding(false, true).GetString(manifestBytes))["version"]).ToString();
                var signature = await UpdateSecurity.DownloadSmall(new Uri(BaseUrl("releases/" + currentVersion + "/launcher.json.sig")), 384, null);
                var manifest = UpdateSecurity.VerifyManifest(manifestBytes, signature);
                if (manifest.Version <= LauncherVersion.Current) { status("Obsidian актуален"); return false; }
                string targetPath = Executable;
                // The running executable is checked against its own release manifest so that its
                // hash can be recorded as the rollback baseline.
                var currentManifest = await UpdateSecurity.ReleaseManifest(LauncherVersion.Current);
                UpdateSecurity.VerifyExecutable(targetPath, currentManifest);
                EnsureStore();
                string instanceScope = UpdateSecurity.Hash(Encoding.UTF8.GetBytes(Path.GetDirectoryName(Executable).ToUpperInvariant())).Substring(0, 24);
                string failurePath = Path.Combine(StageRoot, "failed-" + instanceScope + ".json");
                // A failure record for this install folder postpones the same release hash for six
                // hours. For example, a record written two hours ago skips this release; after
                // seven hours it is tried again. Records over 4096 bytes are ignored.
                if (!manual && File.Exists(failurePath))
                {
                    UpdateSecurity.SafeFile(failurePath);
                    if (new FileInfo(failurePath).Length <= 4096)
                    {
                        var failure = UpdateSecurity.JsonObject(File.ReadAllText(failurePath));
                        if ((string)failure["sha256"] == manifest.Sha256 &&
                            DateTime.UtcNow - File.GetLastWriteTimeUtc(failurePath) < TimeSpan.FromHours(6))
                        {
                            status("Обновление отложено после неудачного запуска; текущая версия сохранена");
                            return false;
                        }
                    }
                }
                string token = Guid.NewGuid().ToString("N");
                dir = Stage(token);
                UpdateSecurity.SecureDirectory(dir);
                UpdateSecurity.SecureDirectory(Path.Combine(dir, "new"));
                string download = Path.Combine(dir, "new", "Obsidian.exe");
                // The download is verified again after it finishes; the manifest and signature are
                // kept so that Apply and ConfirmStartup can verify them again later.
                await UpdateSecurity.DownloadExecutable(manifest, download, status);
                UpdateSecurity.VerifyExecutable(download, manifest);
                UpdateSecurity.ProtectedWrite(Path.Combine(dir, "launcher.json"), manifestBytes);
                UpdateSecurity.ProtectedWrite(Path.Combine(dir, "launcher.json.sig"), signature);
                // The helper runs from this copy, not from the "new" file, so that Apply can
                // install the "new" file while the helper is running.
                UpdateSecurity.ProtectedCopy(download, Path.Combine(dir, "Obsidian.exe"));
                DateTime started;
                JObject plan;
                using (var current = Process.GetCurrentProcess())
                {
                    // Both target and original are this process's executable here, so plans from
                    // Check take the in-place branch of ValidateInstallPaths. The parent's id and
                    // start time let WaitForParent tell this process apart from a later one that
                    // reuses the id.
                    plan = new JObject { ["target"] = targetPath, ["original"] = Executable, ["parent_pid"] = current.Id,
                                        ["parent_started_utc"] = current.StartTime.ToUniversalTime().ToString("o"),
                                        ["worker_sha256"] = manifest.Sha256,
                                        ["original_sha256"] = currentManifest.Sha256,
                                        ["failure_file"] = Path.GetFileName(failurePath),
                                        ["previous_sha256"] = currentManifest.Sha256 };
                    UpdateSecurity.ProtectedWrite(Path.Combine(dir, "plan.json"), new UTF8Encoding(false).GetBytes(plan.ToString()));
                }
                status("Обновление проверено, перезапуск Obsidian...");
                using (var worker = Process.Start(Child(Path.Combine(dir, "Obsidian.exe"), "--update-worker " + token)))
                {
                    started = DateTime.UtcNow; var deadline = started.AddSeconds(20);
                    bool ready = false;
                    // Polls every 200 ms for up to 20 seconds until worker-ready holds the
                    // helper's own process id, which Apply writes before waiting for this process
                    // to exit.
                    while (DateTime.UtcNow < deadline && !worker.HasExited)
                    {
                        string readyPath = Path.Combine(dir, "worker-ready");
                        if (File.Exists(readyPath) && File.ReadAllText(readyPath) == worker.Id.ToString()) { ready = true; break; }
                        await Task.Delay(200);
                    }
                    if (!ready)
                    {
                        // A helper that never confirms is killed, so only one launcher keeps
                        // running.
                        if (!worker.HasExited) { worker.Kill(); worker.WaitForExit(10000); }
                        throw new IOException("Помощник обновления не подтвердил запуск; текущий лаунчер продолжает работу.");
                    }
                }
                return true;
            }
            catch (Exception ex) { status("Обновление Obsidian недоступно; текущая версия сохранена"); Log("check_failed", ex.GetType().Name + ": " + ex.Message); if (dir != null) DeleteStage(dir); return false; }
        }
        internal static string BaseUrl(string file) => Properties.Settings.Default.serverAddress + "updater/" + file;
        /// <summary>
        /// Runs once in the newly installed launcher. The running file must be the plan's target
        /// and must match the staged signed manifest before the process id is written to "ready",
        /// which Apply polls for. Clearing the token makes any later call do nothing.
        /// </summary>
        internal static void ConfirmStartup()
        {
            if (ConfirmToken == null) return;
            string dir = Stage(ConfirmToken);
            ReadPlan(ConfirmToken, false);
            var manifest = UpdateSecurity.VerifyManifest(File.ReadAllBytes(Path.Combine(dir, "launcher.json")), File.ReadAllBytes(Path.Combine(dir, "launcher.json.sig")));
            UpdateSecurity.VerifyExecutable(Executable, manifest);
            UpdateSecurity.ProtectedWrite(Path.Combine(dir, "ready"), new UTF8Encoding(false).GetBytes(Process.GetCurrentProcess().Id.ToString()));
            ConfirmToken = null;
        }
        /// <summary>
        /// Returns 0 after a confirmed update (even if later cleanup fails), 3 when another helper
        /// holds the update lock for the same target, and 2 after any other failure. Rollback is
        /// attempted only once the file has been replaced.
        /// </summary>
        internal static int Apply(string token)
        {
            string dir = Stage(token);
            Process replacement = null;
            bool replaced = false, hadTarget = false, succeeded = false;
            JObject plan = null;
            string target = null, original = null;
            LauncherManifest manifest = null;
            Mutex updateLock = null;
            bool ownsUpdateLock = false;
            try
            {
                plan = ReadPlan(token, true);
                target = (string)plan["target"]; original = (string)plan["original"];
                string updateScope = UpdateSecurity.Hash(Encoding.UTF8.GetBytes(target.ToUpperInvariant())).Substring(0, 24);
                // The lock name is a hash of the target path in the Global namespace, so helpers
                // in different sessions that aim at the same file exclude each other.
                updateLock = new Mutex(false, @"Global\Obsidian-Update-" + updateScope);
                try { ownsUpdateLock = updateLock.WaitOne(0); }
                catch (AbandonedMutexException) { ownsUpdateLock = true; }
                if (!ownsUpdateLock) return 3;
                manifest = UpdateSecurity.VerifyManifest(File.ReadAllBytes(Path.Combine(dir, "launcher.json")),
                                                         File.ReadAllBytes(Path.Combine(dir, "launcher.json.sig")));
                string newExe = Path.Combine(dir, "new", "Obsidian.exe"); UpdateSecurity.SecureFile(newExe);
                UpdateSecurity.VerifyExecutable(newExe, manifest);
                // A manifest older than this helper's own version is rejected.
                if (manifest.Version < LauncherVersion.Current) throw new InvalidDataException("Откат версии обновлением запрещён.");
                // Written before waiting on the parent, because the parent's 20-second loop in
                // Check must see it before it returns and exits.
                UpdateSecurity.ProtectedWrite(Path.Combine(dir, "worker-ready"), new UTF8Encoding(false).GetBytes(Process.GetCurrentProcess().Id.ToString()));
                WaitForParent(plan, original);
                UpdateSecurity.SafePath(target);
                hadTarget = File.Exists(target);
                if (hadTarget)
                {
                    UpdateSecurity.SafeFile(target);
                    if (LauncherVersion.Read(target) > manifest.Version)
                        throw new InvalidDataException("Уже установлена более новая версия Obsidian.");
                }
                // The target's presence must agree with whether the plan recorded a previous hash.
                // A target that exists without a recorded hash always fails. A missing target with
                // a recorded hash fails only for an in-place update.
                if (hadTarget != (plan["previous_sha256"]?.Type == JTokenType.String))
                {
                    if (hadTarget || original.Equals(target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Установленный файл изменился во время подготовки обновления.");
                }
                Install(newExe, target, Path.Combine(dir, "rollback.exe"), (string)plan["previous_sha256"]);
                replaced = true;
                // The read-share handle keeps the installed file from being rewritten while it is
                // verified and launched.
                using (var installed = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    UpdateSecurity.VerifyExecutable(target, manifest);
                    replacement = Process.Start(Child(target, "--update-confirm " + token));
                    var deadline = DateTime.UtcNow.AddSeconds(60); bool ready = false;
                    // Polls every 200 ms for up to 60 seconds for "ready" containing the
                    // replacement's process id.
                    while (DateTime.UtcNow < deadline && !replacement.HasExited)
                    {
                        if (File.Exists(Path.Combine(dir, "ready")) && File.ReadAllText(Path.Combine(dir, "ready")) == replacement.Id.ToString()) { ready = true; break; }
                        Thread.Sleep(200);
                    }
                    if (!ready) throw new IOException("Новая версия Obsidian не подтвердила запуск.");
                    succeeded = true;
                }
                // Shortcut repair and removal of the legacy-named file happen only for a rename.
                // The old file is deleted only while its hash still equals original_sha256.
                if (!original.Equals(target, StringComparison.OrdinalIgnoreCase)) RepairShortcuts(Path.GetDirectoryName(target), target);
                if (!original.Equals(target, StringComparison.OrdinalIgnoreCase) && File.Exists(original))
                {
                    UpdateSecurity.SafeFile(original);
                    if (UpdateSecurity.FileHash(original) == (string)plan["original_sha256"])
                    {
                        try { File.Delete(original); }
                        catch (IOException) { }
                    }
                }
                // Cleanup keeps this stage and the two newest others.
                Log("updated", manifest.Version.ToString()); Cleanup(token); return 0;
            }
            catch (Exception ex)
            {
                // After confirmation the new version is already running, so later errors are only
                // logged and no rollback happens.
                if (succeeded)
                {
                    Log("post_update_failed", ex.GetType().Name + ": " + ex.Message);
                    return 0;
                }
                if (replacement != null) { try { if (!replacement.HasExited) { replacement.Kill(); replacement.WaitForExit(10000); } } catch (Exception) { } }
                if (replaced)
                {
                    try
                    {
                        UpdateSecurity.SafePath(target);
                        Restore(target, Path.Combine(dir, "rollback.exe"), hadTarget);
                        // The failure record is written only when its name has the exact pattern
                        // Check produces; Check reads it to postpone this release hash.
                        string failureFile = (string)plan["failure_file"];
                        if (Regex.IsMatch(failureFile ?? "", @"^failed-[a-f0-9]{24}\.json$"))
                            File.WriteAllText(Path.Combine(StageRoot, failureFile),
                                              new JObject { ["sha256"] = manifest.Sha256, ["at"] = DateTime.UtcNow.ToString("o") }.ToString());
                        // With no previous target, the legacy-named original is relaunched
                        // instead. It starts only if its hash still matches the value recorded in
                        // the plan, and --skip-update-once is passed to it.
                        string restored = hadTarget ? target : original;
                        if (File.Exists(restored))
                        {
                            using (new FileStream(restored, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                string expectedRestored = hadTarget ? (string)plan["previous_sha256"] : (string)plan["original_sha256"];
                                if (UpdateSecurity.FileHash(restored) != expectedRestored)
                                    throw new IOException("Файл восстановления изменился.");
                                Process.Start(Child(restored, "--skip-update-once"));
                            }
                        }
                    }
                    catch (Exception e) { Log("rollback_failed", e.GetType().Name + ": " + e.Message); }
                }
                Log("apply_failed", ex.GetType().Name + ": " + ex.Message); return 2;
            }
            finally { replacement?.Dispose(); if (ownsUpdateLock) updateLock.ReleaseMutex(); updateLock?.Dispose(); }
        }
        /// <summary>
        /// Returns at once if the recorded process id no longer exists. Otherwise the process must
        /// have the recorded start time and run from original, so a reused id is not treated as the
        /// old launcher. It then waits up to 60 seconds for that process to exit. Errors while
        /// reading a process that has meanwhile exited are ignored.
        /// </summary>
        private static void WaitForParent(JObject plan, string original)
        {
            Process parent;
            try { parent = Process.GetProcessById((int)plan["parent_pid"]); } catch (ArgumentException) { return; }
            using (parent)
                try
                {
                    if (parent.HasExited) return;
                    if (parent.StartTime.ToUniversalTime().ToString("o") != (string)plan["parent_started_utc"] ||
                        !parent.MainModule.FileName.Equals(original, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Изменился родительский процесс.");
                    if (!parent.WaitForExit(60000)) throw new IOException("Лаунчер ещё работает; замена отменена.");
                }
                catch (InvalidOperationException)
                { if (!parent.HasExited) throw; }
                catch (System.ComponentModel.Win32Exception)
                { if (!parent.HasExited) throw; }
        }
        /// <summary>
        /// Copies the source into a temporary file beside the target, so the final File.Replace or
        /// File.Move stays on one volume, and flushes it to disk first. A backup path outside
        /// StageRoot is written with File.Copy without overwrite, so an existing file there makes
        /// the call throw. The backup's hash must equal expectedPreviousHash, which catches a
        /// target changed since planning. The finally block removes the temporary file on every
        /// path.
        /// </summary>
        internal static void Install(string source, string target, string backup, string expectedPreviousHash = null)
        {
            UpdateSecurity.SafeFile(source);
            UpdateSecurity.SafePath(target);
            UpdateSecurity.SafePath(backup);
            string temporary = Path.Combine(Path.GetDirectoryName(target), ".Obsidian-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { input.CopyTo(output); output.Flush(true); }
                if (File.Exists(target))
                {
                    if (Path.GetFullPath(backup).StartsWith(StageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        UpdateSecurity.ProtectedCopy(target, backup);
                    else File.Copy(target, backup, false);
                    if (expectedPreviousHash != null && UpdateSecurity.FileHash(backup) != expectedPreviousHash)
                        throw new IOException("Установленный файл изменился; замена отменена.");
                    File.Replace(temporary, target, null);
                }
                else
                {
                    if (expectedPreviousHash != null) throw new IOException("Установленный файл исчез; замена отменена.");
                    File.Move(temporary, target);
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// When a target existed before, the backup is installed over it, and the failed file is
        /// saved beside the backup with a ".failed" suffix. Otherwise the target the update created
        /// is deleted.
        /// </summary>
        internal static void Restore(string target, string backup, bool hadTarget)
        {
            UpdateSecurity.SafePath(target);
            if (hadTarget)
            {
                UpdateSecurity.SafeFile(backup);
                string failed = backup + ".failed";
                Install(backup, target, failed);
            }
            else if (File.Exists(target)) File.Delete(target);
        }
        /// <summary>
        /// Uses the WScript.Shell COM object through late binding and does nothing if it cannot be
        /// created. By default it scans the user and common desktops and Start menu program
        /// folders, up to 2500 shortcuts per root. Only shortcuts pointing into folder at a
        /// legacy-named executable are retargeted; since "Obsidian.exe" also matches, repeated runs
        /// reach the same result. Errors on a single shortcut are skipped, and other errors are
        /// logged by type name only.
        /// </summary>
        internal static void RepairShortcuts(string folder, string target, string[] roots = null)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell"); if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);
                try
                {
                    foreach (string root in roots ?? new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                                                            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                                            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
                        foreach (string link in ShortcutFiles(root, 0).Take(2500))
                            try
                            {
                                dynamic shortcut = shell.CreateShortcut(link);
                                string value = shortcut.TargetPath;
                                try
                                {
                                    if (string.IsNullOrEmpty(value) || !Path.GetDirectoryName(Path.GetFullPath(value)).Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                                        !IsLegacyLauncherName(Path.GetFileName(value))) continue;
                                    shortcut.TargetPath = target; shortcut.WorkingDirectory = folder;
                                    shortcut.IconLocation = target + ",0"; shortcut.Save();
                                }
                                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); }
                            }
                            catch (Exception) { }
                }
                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
            }
            catch (Exception e) { Log("shortcut_failed", e.GetType().Name); }
        }
        /// <summary>
        /// Yields lazily to depth 4, which is five folder levels, and skips .lnk files that are
        /// reparse points. A root that fails SafePath or cannot be listed yields nothing.
        /// </summary>
        private static IEnumerable<string> ShortcutFiles(string root, int depth)
        {
            if (string.IsNullOrEmpty(root) || depth > 4 || !Directory.Exists(root)) yield break;
            string[] links, directories;
            try
            {
                UpdateSecurity.SafePath(root);
                links = Directory.GetFiles(root, "*.lnk");
                directories = Directory.GetDirectories(root);
            }
            catch (Exception) { yield break; }
            foreach (string link in links)
                if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0) yield return link;
            foreach (string directory in directories)
                foreach (string link in ShortcutFiles(directory, depth + 1)) yield return link;
        }
        /// <summary>
        /// Sorts token-named stages other than current from newest to oldest and deletes all but
        /// the first two. For example, five old stages leave two, and three are deleted. Errors are
        /// ignored.
        /// </summary>
        private static void Cleanup(string current)
        {
            try
            {
                foreach (var old in new DirectoryInfo(StageRoot).GetDirectories().Where(d => Regex.IsMatch(d.Name, "^[a-f0-9]{32}$") && d.Name != current)
                                                               .OrderByDescending(d => d.LastWriteTimeUtc).Skip(2))
                    DeleteStage(old.FullName);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Deletes only direct children of StageRoot with token names. CheckTree runs SafePath on
        /// every entry first, and any exception there stops the delete.
        /// </summary>
        private static void DeleteStage(string dir)
        {
            try
            {
                if (!Path.GetDirectoryName(Path.GetFullPath(dir)).Equals(StageRoot, StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(Path.GetFileName(dir), "^[a-f0-9]{32}$")) return;
                UpdateSecurity.SecureDirectory(dir); CheckTree(dir); Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }
        private static void CheckTree(string dir)
        { foreach (string path in Directory.GetFileSystemEntries(dir)) { UpdateSecurity.SafePath(path); if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) CheckTree(path); } }
        /// <summary>
        /// The log is cleared once it grows past 60000 bytes. Each entry is one line: line breaks
        /// become spaces and the line is cut at 500 characters. Logging errors are swallowed so
        /// that logging never breaks an update.
        /// </summary>
        internal static void Log(string state, string detail)
        {
            try
            {
                EnsureStore(); string file = Path.Combine(StageRoot, "update.log"); UpdateSecurity.SafePath(file);
                if (File.Exists(file) && new FileInfo(file).Length > 60000) File.WriteAllText(file, "");
                string value = DateTime.UtcNow.ToString("o") + " " + state + " " + (detail ?? "").Replace('\r', ' ').Replace('\n', ' ');
                File.AppendAllText(file, value.Substring(0, Math.Min(500, value.Length)) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
