/*
 * Checks the command-line arguments before any window opens. The update-worker and capture-helper
 * modes run to completion and end the process with their result as the exit code. The other
 * recognised flags only set updater state before the normal single-instance startup shows the main
 * window. A launch that confirms an update writes its readiness first, and once the window shows,
 * the automatic update check runs when the autoUpdateLauncher setting is on.
 */
using System.Windows;

namespace Obsidian
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                if (e.Args.Length == 2 && e.Args[0] == "--update-worker")
                {
                    Shutdown(LauncherUpdater.Apply(e.Args[1]));
                    return;
                }
                if (e.Args.Length == 3 && e.Args[0] == "--capture-helper")
                {
                    int gameProcessId;
                    // A non-numeric or non-positive game process id ends the helper with exit code
                    // 2 and no capture.
                    Shutdown(int.TryParse(e.Args[1], out gameProcessId) && gameProcessId > 0
                        ? NativePacketCapture.Run(gameProcessId, e.Args[2]) : 2);
                    return;
                }
                if (e.Args.Length == 2 && e.Args[0] == "--update-confirm")
                    LauncherUpdater.ConfirmToken = e.Args[1];
                else if (e.Args.Length == 1 && e.Args[0] == "--skip-update-once")
                    LauncherUpdater.SkipOnce = true;
                else if (e.Args.Length != 0 && (e.Args[0].StartsWith("--update-", System.StringComparison.Ordinal)
                    || e.Args[0] == "--capture-helper"))
                {
                    // Any other update flag, or a capture flag with the wrong argument count, is
                    // refused with exit code 2.
                    Shutdown(2);
                    return;
                }
                // If the updater does not grant the application, this instance ends quietly with
                // exit code 0 before any window exists.
                if (!LauncherUpdater.AcquireApplication())
                {
                    Shutdown(0);
                    return;
                }
                LauncherUpdater.ConfirmStartup();
                base.OnStartup(e);
                MainWindow = new MainWindow();
                MainWindow.Show();
                // The notes window has no status line, so the check's messages go nowhere; a true
                // result means the update helper has taken over and this instance must end.
                if (Obsidian.Properties.Settings.Default.autoUpdateLauncher && await LauncherUpdater.Check(status => { }))
                    Shutdown();
            }
            catch (System.Exception ex)
            {
                LauncherUpdater.Log("startup_failed", ex.GetType().Name + ": " + ex.Message);
                Shutdown(2);
            }
        }
    }
}
