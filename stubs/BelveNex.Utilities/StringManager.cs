// Stand-in for the maker's utility library BelveNex.Utilities (its v11 string helpers), with the
// members that the runtime calls.
using System;
using System.Diagnostics;

namespace BelveNex.Utilities.v11
{
    public class StringManager
    {
        /// <summary>Writes to the system event log; a failure to write is swallowed.</summary>
        public static void GuardedWriteToEventLog(string source, string message, EventLogEntryType type)
        {
            try { EventLog.WriteEntry(source, message, type); }
            catch (Exception) { }
        }
    }
}
