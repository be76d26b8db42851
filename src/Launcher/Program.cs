/*
 * Runs the game to its exit, then hands its exit code, start time and build to the crash reporter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Blackout.Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Read before the start, so crash folders the game writes come after it.
            var startedUtc = DateTime.UtcNow;
            using (var game = Process.Start(new ProcessStartInfo(Path.Combine(Updater.GameDir, "Blackout.exe")) { WorkingDirectory = Updater.GameDir, UseShellExecute = false }))
            {
                game.WaitForExit();
                CrashReporter.OnGameExited(game.ExitCode, startedUtc, Application.ProductVersion);
            }
        }
    }
}
