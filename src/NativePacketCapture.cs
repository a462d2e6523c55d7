/*
 * Stand-in for the packet capture helper (--capture-helper). Capturing one process's packets needs
 * a capture driver that this build does not have, so the helper only records why no capture ran,
 * in the status file that ClubDiagnostics keeps for the game, and ends with a failure code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Obsidian
{
    internal static class NativePacketCapture
    {
        /// <summary>
        /// The diagnostics folder is the game's logs/vr-diagnostics, so the game folder lies two
        /// levels above it. Returns 1: no capture ran.
        /// </summary>
        internal static int Run(int gameProcessId, string diagnosticsPath)
        {
            bool running;
            try { using (Process.GetProcessById(gameProcessId)) running = true; }
            catch (ArgumentException) { running = false; }
            ClubDiagnostics.RecordCaptureFailure(gameProcessId, Path.GetFullPath(Path.Combine(diagnosticsPath, "..", "..")),
                running ? "capture_unavailable" : "game_not_running",
                running ? "Захват пакетов недоступен в этой сборке Obsidian." : "Процесс игры не найден.");
            return 1;
        }
    }
}
