// Stand-in for the game (Blackout.exe), an engine host program that is not rebuilt here. It does
// only what the launcher's crash reporter reads from a game: it writes its log under
// Blackout/Saved/Logs beside itself and exits.
//   BLACKOUT_EXIT_CODE  the exit code (default 0)
//   BLACKOUT_CRASH=1    crash: fatal error and callstack lines in the log, and a new crash
//                       folder under Blackout/Saved/Crashes with CrashContext.runtime-xml
using System;
using System.IO;
using System.Net;

static class Program
{
    static int frame;

    static string Line(string text)
    {
        return string.Format("[{0:yyyy.MM.dd-HH.mm.ss:fff}][{1,3}]{2}\n", DateTime.Now, frame++, text);
    }

    static int Main()
    {
        var saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Blackout", "Saved");
        var logs = Directory.CreateDirectory(Path.Combine(saved, "Logs")).FullName;
        bool crash = Environment.GetEnvironmentVariable("BLACKOUT_CRASH") == "1";
        int exitCode;
        int.TryParse(Environment.GetEnvironmentVariable("BLACKOUT_EXIT_CODE"), out exitCode);

        var log = Line("LogInit: OS: " + Environment.OSVersion + ", GPU: stand-in adapter")
            + Line("LogLoad: LoadMap: /Game/Maps/StandIn")
            + Line("LogBlackout: BLACKOUT: stand-in game running");
        if (crash)
        {
            const string error = "Fatal error: [File:StandIn.cpp] [Line: 1] crash requested by BLACKOUT_CRASH";
            const string frameText = "Blackout.exe!ABlackoutStandIn::Crash() [StandIn.cpp:1]";
            log += Line("LogWindows: Error: " + error) + Line("LogWindows: Error: [Callstack] " + frameText);
            var folder = Path.Combine(saved, "Crashes", "Crash-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "CrashContext.runtime-xml"),
                "<FGenericCrashContext>\n<ErrorMessage>" + WebUtility.HtmlEncode(error) + "</ErrorMessage>\n<CallStack>"
                + WebUtility.HtmlEncode(frameText) + "</CallStack>\n</FGenericCrashContext>\n");
        }
        File.WriteAllText(Path.Combine(logs, "Blackout.log"), log + Line("LogExit: Exiting."));
        Console.WriteLine("Stand-in game: " + (crash ? "crashed" : "exited") + " with code " + exitCode);
        return exitCode;
    }
}
