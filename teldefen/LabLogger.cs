/*
 * Writes agent messages to a dedicated Windows event log, creating the event source and log on
 * first use. The log is capped at 1 MB, and the oldest entries are overwritten when it is full.
 * Setup runs lazily and only once, because initialized is set even when setup throws; when it
 * throws before the log is opened (no rights to check or create the source), messages are dropped.
 */
using System;
using System.Diagnostics;

namespace teldefen
{
    public class LabLogger
    {
        private static bool initialized = false;
        private static EventLog eventLog;
        private static void init()
        {
            try
            {
                string source = "Lab DCA GUI";
                string log = "Lab DCA GUI";

                // Checking for and creating an event source needs administrative rights. A failure
                // here is only printed to the console.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, log);
                }

                eventLog = new EventLog(log);
                eventLog.Source = source;
                // OverwriteAsNeeded with 0 days lets any entry be discarded as soon as space is
                // needed.
                eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                eventLog.MaximumKilobytes = 1024; //Maximum 1MB in log

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
            initialized = true;
        }

        /// <summary>
        /// Messages without a type are written as Information entries.
        /// </summary>
        public static void logMessage(string msg)
        {
            LabLogger.logMessage(msg, EventLogEntryType.Information);
        }

        public static void logMessage(string msg, EventLogEntryType type)
        {
            if (!LabLogger.initialized)
            {
                LabLogger.init();
            }
            LabLogger.eventLog?.WriteEntry(msg, type);
        }
    }
}
