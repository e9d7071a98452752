// Stand-in for System.Diagnostics.EventLog on systems without the Windows event log:
// each entry goes to standard error with its source and type.
using System;
using System.Collections.Generic;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Information = 4
    }

    public class EventLog
    {
        private static readonly HashSet<string> sources = new HashSet<string>();

        public static bool SourceExists(string source)
        {
            lock (sources)
            {
                return sources.Contains(source);
            }
        }

        public static void CreateEventSource(string source, string logName)
        {
            lock (sources)
            {
                sources.Add(source);
            }
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            Console.Error.WriteLine(source + " [" + type + "]: " + message);
        }
    }
}
