using System;

namespace Blackout.Launcher
{
    static class Updater
    {
        // The install folder is the folder the launcher runs from.
        public static string GameDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        // The launcher's own exe, where the dialog takes its icon from.
        public static string SelfPath { get { return typeof(Updater).Assembly.Location; } }
    }
}
