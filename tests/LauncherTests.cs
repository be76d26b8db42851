using System;
using System.IO;
using System.Threading;
using Blackout.Launcher;
using Xunit;

namespace Blackout.Tests
{
    public class LauncherTests
    {
        static readonly string Saved = Path.Combine(Updater.GameDir, "Blackout", "Saved");

        public LauncherTests()
        {
            if (Directory.Exists(Saved)) Directory.Delete(Saved, true);
        }

        // Runs the launcher's code on a thread of its own, as its STA UI thread, and fails when it
        // has not ended within a minute (a dialog nobody closes, or a hang).
        static void RunOnUiThread(ThreadStart run)
        {
            var ui = new Thread(run) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromMinutes(1)), "the launcher did not end");
        }

        [Fact]
        public void Main_StartsTheGame_AndEndsWithNoDialogOnACleanExit()
        {
            Environment.SetEnvironmentVariable("BLACKOUT_EXIT_CODE", "0");
            RunOnUiThread(() => typeof(Updater).Assembly.EntryPoint.Invoke(null, null));
            Assert.Contains("LoadMap: ", File.ReadAllText(Path.Combine(Saved, "Logs", "Blackout.log")));
        }
    }
}
