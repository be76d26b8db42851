using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Blackout.Launcher;
using Xunit;

namespace Blackout.Tests
{
    // The launcher's jobs under Xvfb: the start, and the report dialog with a crash-report server
    // on this machine that CRASH_REPORT_URL points at.
    public class LauncherTests : IDisposable
    {
        static readonly string Saved = Path.Combine(Updater.GameDir, "Blackout", "Saved");
        readonly HttpListener server = new HttpListener();
        readonly Task<Tuple<string, byte[]>> upload;
        string dialogTitle;

        public LauncherTests()
        {
            // Cleared so logs and crash folders of an earlier test don't feed this one.
            if (Directory.Exists(Saved)) Directory.Delete(Saved, true);
            // Binding port 0 lets the OS pick a free port; it is released again so HttpListener
            // can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/reports/";
            port.Stop();
            server.Prefixes.Add(url);
            server.Start();
            Environment.SetEnvironmentVariable("CRASH_REPORT_URL", url);
            // Only the first request is taken; the task completes once that one is answered with
            // 201.
            upload = server.GetContextAsync().ContinueWith(t =>
            {
                var body = new MemoryStream();
                t.Result.Request.InputStream.CopyTo(body);
                t.Result.Response.StatusCode = 201;
                t.Result.Response.Close();
                return Tuple.Create(t.Result.Request.HttpMethod + " " + t.Result.Request.Url.Segments.Last(), body.ToArray());
            });
        }

        public void Dispose() { server.Close(); }

        // Runs the launcher's code on a thread of its own, as its STA UI thread, and fails when it
        // has not ended within a minute (a dialog nobody closes, or a hang).
        static void RunOnUiThread(ThreadStart run)
        {
            // A background thread can't keep the test process alive if it hangs.
            var ui = new Thread(run) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromMinutes(1)), "the launcher did not end");
        }

        // Plays the player on the UI thread: types the note into the report dialog and presses a
        // button, then closes the message box that follows.
        System.Windows.Forms.Timer Player(string note, string button)
        {
            // A Windows Forms timer ticks through the UI thread's message loop, so only while a
            // dialog shows.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Copied to a list, since closing forms changes OpenForms during the loop.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    if (!(form is ReportDialog)) form.Close();
                    else if (dialogTitle == null)
                    {
                        // The null title guards against filling and clicking the dialog twice; its
                        // first control is read as the title.
                        dialogTitle = form.Controls[0].Text;
                        form.Controls.OfType<TextBox>().Single().Text = note;
                        // Single throws unless exactly one text box, and one button with that
                        // text, exist.
                        form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                    }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Writes what a crashed game leaves: a fatal error in the log and a crash folder with its
        /// context XML.
        /// </summary>
        static void GameCrashed(string crashName)
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Saved, "Logs")).FullName, "Blackout.log"),
                "[2026.01.01-10.00.00:000][  1]LogWindows: Error: Fatal error: test crash\n");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Saved, "Crashes", crashName)).FullName, "CrashContext.runtime-xml"),
                "<ErrorMessage>test crash</ErrorMessage>");
        }

        [Fact]
        public void Main_StartsTheGame_AndEndsWithNoDialogOnACleanExit()
        {
            Environment.SetEnvironmentVariable("BLACKOUT_EXIT_CODE", "0");
            RunOnUiThread(() => typeof(Updater).Assembly.EntryPoint.Invoke(null, null));
            Assert.Contains("LoadMap: ", File.ReadAllText(Path.Combine(Saved, "Logs", "Blackout.log")));
        }

        [Theory]
        [InlineData("was reloading", "was reloading")]
        [InlineData(" ", "(none)")]
        public async Task ReportError_SendsTheReportTheLogAndTheCrashFiles(string note, string noteInReport)
        {
            // A minute back, so the crash folder written next counts as new.
            var started = DateTime.UtcNow.AddMinutes(-1);
            GameCrashed("Crash-Test");
            RunOnUiThread(() => { using (Player(note, "REPORT ERROR")) CrashReporter.OnGameExited(3, started, "1.2.3"); });

            Assert.Equal("The game crashed.", dialogTitle);
            // Checked before the await, so the upload must have finished while OnGameExited ran.
            Assert.True(upload.IsCompleted, "nothing was sent");
            var (request, body) = await upload;
            Assert.Matches(@"^PUT \d{8}-\d{6}-1\.2\.3-[0-9a-f]{8}\.zip$", request);
            using (var zip = new ZipArchive(new MemoryStream(body)))
            {
                Assert.Equal(new[] { "Blackout.log", "crash/CrashContext.runtime-xml", "report.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                var report = new StreamReader(zip.GetEntry("report.txt").Open()).ReadToEnd().Replace("\r", "");
                Assert.Contains("Build: 1.2.3\nExit code: 3\nCrash folder: Crash-Test\n", report);
                Assert.Contains("Player's note:\n" + noteInReport + "\n", report);
                Assert.Contains("Error   : test crash\n", report);
            }
        }

        [Fact]
        public void DontSend_SendsNothing()
        {
            RunOnUiThread(() => { using (Player("", "DON'T SEND")) CrashReporter.OnGameExited(1, DateTime.UtcNow, "1.2.3"); });

            Assert.Equal("The game closed unexpectedly.", dialogTitle);
            Assert.False(upload.IsCompleted);
        }
    }
}
