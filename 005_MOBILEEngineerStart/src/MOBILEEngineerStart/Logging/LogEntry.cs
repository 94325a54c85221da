/*
 * An immutable log line whose text is built once at construction from the local time in sortable
 * format, a type tag and the message.
 */
using System;

namespace MOBILEEngineerStart.Logging
{
    public readonly struct LogEntry
    {
        /// <summary>
        /// Indexed by (int)type, so a type value outside 0..1 throws IndexOutOfRangeException. Both
        /// tags are five characters wide, so the messages line up.
        /// </summary>
        private static readonly string[] EntryTypeNames = { "INFO ", "ERROR" };
        public LogEntryType Type { get; }
        public string Text { get; }

        public LogEntry(LogEntryType type, string text, params object[] formatArgs)
        {
            Type = type;

            // Without arguments the text is used as it is, so braces need no escaping. With
            // arguments, string.Format applies and an unmatched brace throws FormatException.
            if (formatArgs == null || formatArgs.Length == 0)
            {
                Text = $"{DateTime.Now:s} {EntryTypeNames[(int)type]} : {text}";
                return;
            }

            Text = $"{DateTime.Now:s} {EntryTypeNames[(int)type]} : {string.Format(text, formatArgs)}";
        }

        public override string ToString() => Text;
    }

    
}
