/*
 * A process-wide in-memory log: Info and Error append timestamped entries to one shared list.
 * HasError tells whether any error was recorded, and Text joins all entries one per line.
 */
using System.Collections.Generic;
using System.Linq;

namespace MOBILEEngineerStart.Logging
{
    static class Logger
    {
        public static List<LogEntry> Entries { get; } = new List<LogEntry>();
        private static void AddEntry(LogEntryType entryType, string text, params object[] formatArgs)
        {
            Entries.Add(new LogEntry(entryType, text, formatArgs));
        }

        public static void Info(string text, params object[] formatArgs)
        {
            AddEntry(LogEntryType.Info, text, formatArgs);
        }

        public static void Error(string text, params object[] formatArgs)
        {
            AddEntry(LogEntryType.Error, text, formatArgs);
        }

        /// <summary>
        /// Program checks this after all its checks to choose between showing MainForm and
        /// launching the main executable.
        /// </summary>
        public static bool HasError => Entries.Any(s => s.Type == LogEntryType.Error);
        public static string Text => string.Join(System.Environment.NewLine, Entries);
    }

   
}
