/*
 * After the game exits, decides whether it crashed, asks the player for consent and, if they
 * agree, uploads a zip of diagnostics, then tells them the outcome. A crash counts if there is a
 * crash folder written since launch, a non-zero exit code, or a crash marker in the log. BuildZip
 * writes a report.txt made by Diagnose, then adds the log and the small crash files. Upload PUTs
 * that zip, and the temp file is deleted afterwards whatever happened. Nothing is read into a zip
 * or sent until the ReportDialog returns OK. The paths here are computed on each access from
 * Updater.GameDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Blackout.Launcher
{
    static class CrashReporter
    {
        /// <summary>
        /// Rebuilt from Updater.GameDir on every access, so a change to the game directory is
        /// picked up without restarting the launcher.
        /// </summary>
        static string SavedDir { get { return Path.Combine(Updater.GameDir, "Blackout", "Saved"); } }
        static string CrashDir { get { return Path.Combine(SavedDir, "Crashes"); } }
        static string LogFile { get { return Path.Combine(SavedDir, "Logs", "Blackout.log"); } }

        // The newest crash folder created since the game started.
        public static string FindCrashSince(DateTime since)
        {
            // A missing Crashes directory means "no crash folder", and callers treat null that
            // way.
            if (!Directory.Exists(CrashDir)) return null;
            // The comparison is strictly later than `since`, so a folder last written exactly at
            // launch time is ignored. When several folders qualify, the most recently written one
            // wins.
            return new DirectoryInfo(CrashDir).GetDirectories()
                .Where(d => d.LastWriteTimeUtc > since).OrderByDescending(d => d.LastWriteTimeUtc)
                .Select(d => d.FullName).FirstOrDefault();
        }

        /// <summary>
        /// Looks for crash markers in the tail of the game log. Returns false on any read error, so
        /// a locked or unreadable log never counts as a crash.
        /// </summary>
        static bool LogShowsCrash()
        {
            try
            {
                if (!File.Exists(LogFile)) return false;
                // FileShare.ReadWrite lets the log be opened even if another process still holds
                // it open for writing.
                using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s))
                {
                    var text = r.ReadToEnd();
                    // Only the last 200,000 characters are searched. For a 250,000-character log,
                    // markers in the first 50,000 characters are not seen.
                    if (text.Length > 200000) text = text.Substring(text.Length - 200000);
                    // Only crash markers - NOT "Ensure condition failed".
                    return text.Contains("Fatal error") || text.Contains("Unhandled Exception")
                        || text.Contains("Assertion failed");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The order matters: detect the crash, get consent, disable the dialog, build the zip,
        /// upload, delete the zip, then show the message. Every path after consent ends in exactly
        /// one message box.
        /// </summary>
        public static void OnGameExited(int exitCode, DateTime startedUtc, string version)
        {
            var crashFolder = FindCrashSince(startedUtc);
            // Any one signal is enough. A clean exit code still counts as a crash if a crash
            // folder or a log marker is found.
            bool crashed = crashFolder != null || exitCode != 0 || LogShowsCrash();
            if (!crashed) return;
            // The flag only picks the dialog title. A non-zero exit with no crash folder and no
            // log marker shows "closed unexpectedly".
            using (var dialog = new ReportDialog(crashFolder != null || LogShowsCrash()))
            {
                // Cancel, Esc or closing the window returns here, before any file is zipped or
                // sent.
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // Controls are locked before the synchronous work below, which blocks the UI
                // thread until the upload finishes.
                dialog.SetSending();
                string message, zip = null;
                try
                {
                    zip = BuildZip(crashFolder, version, exitCode, dialog.Comment);
                    // GetAwaiter().GetResult() rethrows the original exception rather than an
                    // AggregateException, so the catch below shows the real message, for example
                    // from a timeout.
                    message = Upload(zip).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // This catches failures from building the zip as well as from the upload.
                    message = "Could not send the report: " + e.Message;
                }
                // The zip is deleted whether or not the upload succeeded.
                finally { if (zip != null) try { File.Delete(zip); } catch { } }
                // Shown in every case: success, rejection with a status code, an oversize report,
                // or an exception message.
                MessageBox.Show(message, "PROJECT BLACKOUT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns the path of a new zip in the temp directory. The caller owns that file and must
        /// delete it.
        /// </summary>
        static string BuildZip(string crashFolder, string version, int exitCode, string comment)
        {
            // report.txt  - always there, the summary and automatic diagnosis
            // log         - the game's own log (Blackout.log)
            // crash files - the files in the crash folder, up to 6 MB each
            var name = string.Format("{0:yyyyMMdd-HHmmss}-{1}-{2}.zip",
                DateTime.UtcNow, version, Guid.NewGuid().ToString("N").Substring(0, 8));
            // The 8-hex-character GUID suffix keeps two reports made in the same second with the
            // same version from colliding.
            var path = Path.Combine(Path.GetTempPath(), name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // In Create mode a ZipArchive can only have one entry stream open at a time, so
                // this writer must be disposed before AddFile opens the next entry.
                using (var writer = new StreamWriter(zip.CreateEntry("report.txt").Open()))
                {
                    writer.WriteLine("PROJECT BLACKOUT error report");
                    writer.WriteLine("Build: " + version);
                    writer.WriteLine("Exit code: " + exitCode);
                    // Only the folder's own name is written, not its full local path.
                    writer.WriteLine("Crash folder: " + (crashFolder == null ? "(none - game closed unexpectedly)" : Path.GetFileName(crashFolder)));
                    writer.WriteLine("Windows: " + Environment.OSVersion);
                    writer.WriteLine("Sent (UTC): " + DateTime.UtcNow.ToString("u"));
                    writer.WriteLine();
                    writer.WriteLine("Player's note:");
                    // A note that is empty or only whitespace becomes "(none)". Otherwise it is
                    // trimmed.
                    writer.WriteLine(string.IsNullOrWhiteSpace(comment) ? "(none)" : comment.Trim());
                    writer.WriteLine();
                    string summary;
                    // A failure in Diagnose becomes a line of text, so the zip is still built with
                    // the log and crash files. Passing null makes Diagnose read LogFile.
                    try { summary = Diagnose(exitCode, crashFolder, null); }
                    catch (Exception e) { summary = "(could not read the crash details: " + e.Message + ")"; }
                    writer.Write(summary);
                }
                // AddFile quietly skips a missing log, so the zip may hold only report.txt.
                AddFile(zip, LogFile, "Blackout.log");
                if (crashFolder != null)
                    foreach (var f in Directory.GetFiles(crashFolder))
                    {
                        var info = new FileInfo(f);
                        // The limit is 6 × 1024 × 1024 = 6,291,456 bytes. Larger files are left
                        // out. GetFiles is not recursive, so subfolders of the crash folder are
                        // never added.
                        if (info.Length <= 6 * 1024 * 1024) AddFile(zip, f, "crash/" + Path.GetFileName(f));
                    }
            }
            return path;
        }

        /// <summary>
        /// Returns "" for a missing file. Otherwise it returns at most the last maxChars
        /// characters, opened so that a writer can keep the file open.
        /// </summary>
        static string ReadShared(string path, int maxChars)
        {
            if (!File.Exists(path)) return "";
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
            {
                var text = r.ReadToEnd();
                // Example: 500,000 characters with maxChars 400,000 gives characters 100,000
                // onward.
                return text.Length > maxChars ? text.Substring(text.Length - maxChars) : text;
            }
        }

        /// <summary>
        /// The cast to uint lets negative exit codes match the hex cases. For example, -1073741819
        /// becomes 0xC0000005.
        /// </summary>
        static string ExitMeaning(int code)
        {
            switch ((uint)code)
            {
                case 0: return "normal exit";
                case 3: return "Unreal stopped on a fatal error (see Error below)";
                case 0xC0000005: return "crash: read/wrote an invalid memory address (access violation)";
                case 0xC000013A:
                    return "closed by Windows or the player (window/console closed, PC shutdown, Ctrl+C) - probably NOT a crash";
                case 0xC00000FD: return "crash: stack overflow (endless recursion)";
                case 0xC0000409: return "crash: security check / stack buffer overrun";
                case 0xC0000017: case 0xC000012D: return "ran out of memory (RAM / page file)";
                case 0x887A0005: case 0x887A0006: case 0x887A0007: return "graphics driver crashed or GPU was removed (DXGI device removed/hung/reset)";
                case 0xE0434352: return ".NET exception";
                case 0xC0000142: return "failed to start (DLL initialisation failed)";
                // For example, exit code 42 gives "unknown exit code 0x0000002A".
                default: return "unknown exit code 0x" + ((uint)code).ToString("X8");
            }
        }

        // Picks out a human-readable reason: engine error lines, the crash callstack
        // and a guess at which GPU/driver it was on. Works straight from the crash
        // files in Saved/Crashes/<name>/ or, failing that, from the log alone.
        internal static string Diagnose(int exitCode, string crashFolder, string logPath = null)
        {
            // Builds the text block for report.txt. Values come from the crash context XML where
            // present, and from the log otherwise.
            var sb = new StringBuilder();
            // Removing "\r" before splitting on "\n" handles both CRLF and LF logs. The last
            // 400,000 characters are read, so the first line may be partial.
            var log = ReadShared(logPath ?? LogFile, 400000).Replace("\r", "").Split('\n');
            string errorText = null, xmlStack = null;

            if (crashFolder != null)
            {
                // CrashContext.runtime-xml holds ErrorMessage and CallStack as XML-encoded text.
                var xml = Directory.GetFiles(crashFolder, "CrashContext.runtime-xml").FirstOrDefault();
                if (xml != null)
                {
                    var body = ReadShared(xml, 300000);
                    // Takes the first matching element only. The match is lazy, so it stops at the
                    // first closing tag, and Singleline lets it span lines. The result is
                    // HTML-decoded and trimmed, or null if the tag is absent.
                    string Tag(string tag)
                    {
                        var m = Regex.Match(body, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline);
                        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
                    }
                    errorText = Tag("ErrorMessage");
                    xmlStack = Tag("CallStack");
                }
            }

            // Error lines in the log (fatal error, ensures, GPU/device removed, out of memory).
            var errors = log.Where(l => l.Contains("Fatal error") || l.Contains("Unhandled Exception")
                || l.Contains("Assertion failed") || l.Contains("LowLevelFatalError") || l.Contains("Ensure condition failed")
                || l.Contains("GPU crashed") || l.Contains("Device Removed") || l.Contains("DXGI_ERROR")
                || l.Contains("Out of memory") || l.Contains("Ran out of") || l.Contains("OutOfMemory"))
                .Select(StripPrefix).Distinct().Take(8).ToList();

            // Callstack frames from the log, used if the XML didn't have one.
            var stack = log.Where(l => l.Contains("[Callstack]")).Select(l =>
                    StripPrefix(l).Replace("LogWindows: Error: [Callstack] ", ""))
                .Take(25).ToList();

            // Where it happened (last map load / URL), what just started, the GPU/driver.
            var lastUrl = log.LastOrDefault(l => l.Contains("Game class is") || l.Contains("LoadMap: ") || l.Contains("Browse: "));
            // Takes the last line containing "BLACKOUT:", so it reflects the most recent marked
            // event before the exit.
            var lastEvt = log.LastOrDefault(l => l.Contains("BLACKOUT:"));
            // A line that names both OS and GPU is preferred. The D3D12 adapter line is the
            // fallback.
            var gpu = log.FirstOrDefault(l => l.Contains("LogInit: OS:") && l.Contains("GPU:")) ?? log.FirstOrDefault(l => l.Contains("Found D3D12 adapter"));
            var driver = log.FirstOrDefault(l => l.Contains("Driver Version:"));
            // Either a "Memory total:" line or the first line mentioning both "Physical" and "GB".
            var mem = log.FirstOrDefault(l => l.Contains("Memory total:") || (l.Contains("Physical") && l.Contains("GB")));

            // A one-line guess at what the problem was
            bool gpuCrash = errors.Any(e => e.Contains("GPU") || e.Contains("Device Removed") || e.Contains("DXGI"));
            // This also matches "OutOfMemory" lines. A GPU match is checked first, so it wins when
            // both kinds of error are present.
            bool memCrash = errors.Any(e => e.Contains("memory") || e.Contains("Memory"));
            // Example: exit code 0xC0000005 with an error line that mentions neither GPU nor
            // memory gives "Crash: crash: read/wrote…". A clean log with exit code 0 gives the
            // bare "normal exit".
            var verdict = gpuCrash ? "Graphics driver crashed (GPU) - often drivers, overheating or too-high settings"
                : memCrash ? "Ran out of memory"
                : errorText != null || errors.Count > 0 ? "Crash: " + ExitMeaning(exitCode)
                : ExitMeaning(exitCode);

            sb.AppendLine("==================== CRASH REASON (automatic) ====================");
            sb.AppendLine("Summary : " + verdict);
            // The XML ErrorMessage comes first, then the first error line containing Unhandled,
            // Assertion or Fatal. That may not be errors[0].
            sb.AppendLine("Error   : " + (errorText ?? errors.FirstOrDefault(e => e.Contains("Unhandled") || e.Contains("Assertion") || e.Contains("Fatal"))
                ?? "(no error message in the log - the game was closed or killed)"));
            // Up to five more distinct lines follow, taken from errors[1..], which is itself
            // capped at 8.
            if (errors.Count > 1)
                foreach (var e in errors.Skip(1).Take(5)) sb.AppendLine("          " + e);
            // Prefers a frame under the game's Source\Blackout folder, then one naming an
            // ABlackout, UBlackout or FBlackout symbol, then simply the first frame.
            sb.AppendLine("Where   : " + (stack.FirstOrDefault(s => s.Contains("\\Source\\Blackout\\")) ?? stack.FirstOrDefault(s => s.Contains("!ABlackout") || s.Contains("!UBlackout") || s.Contains("!FBlackout")) ?? stack.FirstOrDefault() ?? "(no callstack)"));
            sb.AppendLine("Map     : " + (lastUrl != null ? StripPrefix(lastUrl) : "(unknown)"));
            if (lastEvt != null) sb.AppendLine("Last    : " + StripPrefix(lastEvt));
            // Runs of whitespace are collapsed so a padded adapter line fits on one row.
            sb.AppendLine("PC      : " + (gpu != null ? Regex.Replace(StripPrefix(gpu), @"\s+", " ") : "(not in log)"));
            if (driver != null) sb.AppendLine("Driver  : " + StripPrefix(driver));
            if (mem != null) sb.AppendLine("Memory  : " + StripPrefix(mem));
            sb.AppendLine();
            sb.AppendLine("---- Callstack ----");
            // The XML callstack wins and is cut to its first 6,000 characters. The log frames, at
            // most 25, are used only when the XML had none.
            if (!string.IsNullOrEmpty(xmlStack)) sb.AppendLine(xmlStack.Length > 6000 ? xmlStack.Substring(0, 6000) : xmlStack);
            else if (stack.Count > 0) foreach (var s in stack) sb.AppendLine(s);
            else sb.AppendLine("(none)");
            sb.AppendLine();
            sb.AppendLine("---- Last 40 log lines ----");
            // Reverse, Take(40), Reverse yields the last 40 non-blank lines in their original
            // order.
            foreach (var l in log.Where(l => l.Trim().Length > 0).Reverse().Take(40).Reverse()) sb.AppendLine(StripPrefix(l));
            sb.AppendLine("==================================================================");
            sb.AppendLine("(The full log is in Blackout.log; Unreal's crash files are in crash/.)");
            return sb.ToString();
        }

        /// <summary>
        /// Adds nothing for a missing file. The source is opened shared, so a log still open for
        /// writing can be copied.
        /// </summary>
        static void AddFile(ZipArchive zip, string path, string entryName)
        {
            if (!File.Exists(path)) return;
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var dst = entry.Open()) src.CopyTo(dst);
        }

        /// <summary>
        /// Returns a message for the player instead of throwing when the report is too big or the
        /// server rejects it. Network errors and timeouts still throw to the caller.
        /// </summary>
        static async Task<string> Upload(string zipPath)
        {
            var info = new FileInfo(zipPath);
            // Cap abuse: a few MB is plenty for a log + crash dump.
            if (info.Length > 8 * 1024 * 1024) return "The report is too large to send.";
            // When the 60-second timeout expires, PutAsync throws a TaskCanceledException, which
            // OnGameExited turns into a message.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            using (var content = new ByteArrayContent(File.ReadAllBytes(zipPath)))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // This is a PUT to the zip's own file name, so the server sees the timestamp,
                // version and random suffix. CRASH_REPORT_URL, when set, replaces the base address.
                // ConfigureAwait(false) resumes off the UI thread, which is blocked waiting for it.
                var response = await http.PutAsync((Environment.GetEnvironmentVariable("CRASH_REPORT_URL")
                    ?? "https://crash-reports.example:34532/reports/") + Path.GetFileName(zipPath), content).ConfigureAwait(false);
                // Any non-2xx response is reported with its numeric code, for example 413.
                return response.IsSuccessStatusCode
                    ? "Report sent. Thank you - the developers will look into it."
                    : "The server didn't accept the report (" + (int)response.StatusCode + "). Please tell the developers.";
            }
        }

        // Strip the per-line "[timestamp][frame]" UE prefix so the log lines read cleanly.
        internal static string StripPrefix(string l) { return Regex.Replace(l, @"^\[[^\]]*\]\[[^\]]*\]", "").Trim(); }
    }

    // Asks the player before anything leaves their PC.
    sealed class ReportDialog : Form
    {
        /// <summary>
        /// The player's free-text note, read through Comment after the dialog closes.
        /// </summary>
        readonly TextBox note;
        readonly Button send, skip;

        /// <summary>
        /// Read after ShowDialog returns. This still works because the form is not disposed until
        /// the caller's using block ends.
        /// </summary>
        public string Comment { get { return note.Text; } }

        /// <summary>
        /// `crashed` only chooses between the two title texts. The layout is fixed at 520×300 with
        /// absolute positions.
        /// </summary>
        public ReportDialog(bool crashed)
        {
            Text = "PROJECT BLACKOUT";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(520, 300);
            BackColor = System.Drawing.Color.FromArgb(10, 10, 11);
            ForeColor = System.Drawing.Color.FromArgb(214, 207, 192);
            Font = new System.Drawing.Font("Segoe UI", 10f);
            TopMost = true;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Updater.SelfPath); } catch { }

            var title = new Label { Text = crashed ? "The game crashed." : "The game closed unexpectedly.",
                Font = new System.Drawing.Font("Segoe UI Semibold", 14f), AutoSize = true,
                Location = new System.Drawing.Point(24, 20) };
            var body = new Label { Text = "Report the error to the developers? This sends the game's log and crash files (they can include your Steam name and PC name). Nothing else is sent.",
                ForeColor = System.Drawing.Color.FromArgb(150, 145, 135),
                Location = new System.Drawing.Point(24, 58), Size = new System.Drawing.Size(472, 44) };
            var askNote = new Label { Text = "What were you doing? (optional)", AutoSize = true, Location = new System.Drawing.Point(24, 110) };
            // The 1,500-character limit applies to typing and pasting into the box.
            note = new TextBox { Multiline = true, Location = new System.Drawing.Point(24, 134), Size = new System.Drawing.Size(472, 80),
                MaxLength = 1500, BackColor = System.Drawing.Color.FromArgb(20, 20, 22), ForeColor = System.Drawing.Color.FromArgb(214, 207, 192),
                BorderStyle = BorderStyle.FixedSingle };

            send = MakeButton("REPORT ERROR", new System.Drawing.Point(276, 236), System.Drawing.Color.FromArgb(150, 28, 20));
            // Setting DialogResult on the buttons closes the modal dialog with that result.
            // AcceptButton and CancelButton map Enter and Esc to the same results.
            send.DialogResult = DialogResult.OK;
            skip = MakeButton("DON'T SEND", new System.Drawing.Point(390, 236), System.Drawing.Color.FromArgb(40, 40, 42));
            skip.DialogResult = DialogResult.Cancel;
            AcceptButton = send;
            CancelButton = skip;

            Controls.AddRange(new Control[] { title, body, askNote, note, send, skip });
        }

        /// <summary>
        /// Creates a flat, borderless 106×40 button with the given text, position and background
        /// colour.
        /// </summary>
        static Button MakeButton(string text, System.Drawing.Point at, System.Drawing.Color back)
        {
            var b = new Button { Text = text, Location = at, Size = new System.Drawing.Size(106, 40),
                FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = System.Drawing.Color.FromArgb(230, 224, 212),
                Font = new System.Drawing.Font("Segoe UI Semibold", 9f) };
            // With a zero border, only the fill colour shows in flat style.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public void SetSending()
        {
            // Disabling both buttons stops a second click from closing the dialog or resending
            // while the upload is in progress.
            send.Enabled = skip.Enabled = note.Enabled = false;
            send.Text = "SENDING...";
            // Refresh repaints at once, because the UI thread is about to be blocked and could not
            // paint the "SENDING..." text later.
            Refresh();
        }
    }

    /// <summary>
    /// Carries a fixed message telling the player their key is no longer valid on this PC.
    /// </summary>
    sealed class LicenseRejectedException : Exception
    {
        public LicenseRejectedException() : base("Your key is no longer valid on this PC. Enter a key to continue.") { }
    }
}
