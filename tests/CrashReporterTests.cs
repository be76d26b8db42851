/*
 * Checks how the crash reporter turns an exit code, log lines and an optional crash XML into a
 * report's Summary, Error and Where lines, how it strips log prefixes and which crash folder it
 * picks. DiagnoseTests writes its inputs into a temp folder of its own; FindCrashSinceTests sets
 * write times in the real Crashes folder under the install folder.
 */
using System;
using System.IO;
using Blackout.Launcher;
using Xunit;

// The tests share the Blackout/Saved folder under Updater.GameDir, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blackout.Tests
{
    public class DiagnoseTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each gets an empty folder, deleted with its
        /// contents in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        string Diagnose(int exitCode, string xml, params string[] logLines)
        {
            var log = Path.Combine(dir, "Blackout.log");
            File.WriteAllLines(log, logLines);
            if (xml != null) File.WriteAllText(Path.Combine(dir, "CrashContext.runtime-xml"), xml);
            // With no XML the crash folder passed is null, as when the game left none.
            return CrashReporter.Diagnose(exitCode, xml == null ? null : dir, log);
        }

        [Fact]
        public void TheXmlErrorMessageBeatsTheLog()
        {
            // The XML text is decoded, so &amp; reads as & in the report, and its message is used
            // over the log's fatal error line.
            var report = Diagnose(3, "<ErrorMessage>Assertion failed: A &amp; B</ErrorMessage>",
                "[2026.01.01-10.00.00:000][  5]LogWindows: Error: Fatal error: from the log");
            Assert.Contains("Error   : Assertion failed: A & B\n", report.Replace("\r", ""));
            Assert.Contains("Summary : Crash: Unreal stopped on a fatal error", report);
        }

        [Fact]
        public void GpuEvidenceBeatsMemoryEvidence()
        {
            // The GPU line comes last yet still wins, so log order does not decide.
            var report = Diagnose(1, null, "[t][1]LogMemory: Out of memory", "[t][2]LogD3D12RHI: DXGI_ERROR_DEVICE_REMOVED");
            Assert.Contains("Summary : Graphics driver crashed (GPU)", report);
            Assert.Contains("Summary : Ran out of memory", Diagnose(1, null, "[t][1]LogMemory: Out of memory"));
        }

        /// <summary>
        /// unchecked is needed since both codes exceed int.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(unchecked((int)0xC0000005), "Summary : crash: read/wrote an invalid memory address (access violation)")]
        [InlineData(unchecked((int)0xDEADBEEF), "Summary : unknown exit code 0xDEADBEEF")]
        public void WithNoErrorLinesTheExitCodeIsTheSummary(int exitCode, string summary)
        {
            var report = Diagnose(exitCode, null);
            Assert.Contains(summary, report);
            Assert.Contains("Error   : (no error message in the log", report);
        }

        [Fact]
        public void WhereIsTheGamesOwnFrameThenABlackoutClassThenTheTopFrame()
        {
            const string top = "[t][1]LogWindows: Error: [Callstack] 0x01 UnrealEditor-Core.dll!FOutputDevice::Log()";
            const string cls = "[t][2]LogWindows: Error: [Callstack] 0x02 Blackout.exe!ABlackoutPlayer::Tick()";
            const string own = "[t][3]LogWindows: Error: [Callstack] 0x03 Blackout.exe!Fire() [D:\\Source\\Blackout\\Weapon.cpp:12]";
            // The bracketed source path is left out of the Where line.
            Assert.Contains("Where   : 0x03 Blackout.exe!Fire()", Diagnose(3, null, top, cls, own));
            Assert.Contains("Where   : 0x02 Blackout.exe!ABlackoutPlayer::Tick()", Diagnose(3, null, top, cls));
            Assert.Contains("Where   : 0x01 UnrealEditor-Core.dll!FOutputDevice::Log()", Diagnose(3, null, top));
        }

        [Fact]
        public void StripPrefix_DropsTheTimestampAndFrame()
        {
            // The trailing space is trimmed too.
            Assert.Equal("LogLoad: LoadMap: /Game/Maps/Dam", CrashReporter.StripPrefix("[2026.01.01-10.00.00:000][ 12]LogLoad: LoadMap: /Game/Maps/Dam "));
        }
    }

    public class FindCrashSinceTests
    {
        [Fact]
        public void OnlyFoldersWrittenAfterTheStartCount_TheNewestWins()
        {
            var crashes = Path.Combine(Updater.GameDir, "Blackout", "Saved", "Crashes");
            // Cleared first so folders of earlier runs can't be picked.
            if (Directory.Exists(crashes)) Directory.Delete(crashes, true);
            var started = DateTime.UtcNow;
            // newest is created before new, so creation order can't be what picks it.
            foreach (var (name, minutes) in new[] { ("old", -60), ("newest", 2), ("new", 1) })
                Directory.SetLastWriteTimeUtc(Directory.CreateDirectory(Path.Combine(crashes, name)).FullName, started.AddMinutes(minutes));

            Assert.Equal(Path.Combine(crashes, "newest"), CrashReporter.FindCrashSince(started));
            // A start later than every write time finds nothing.
            Assert.Null(CrashReporter.FindCrashSince(started.AddMinutes(3)));
        }
    }
}
