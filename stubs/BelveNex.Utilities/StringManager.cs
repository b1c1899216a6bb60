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

        /// <summary>
        /// Decrypts a string in the maker's own encoding, which this stand-in does not have: it
        /// answers false with an empty result, as a failed decrypt does.
        /// </summary>
        public bool DecryptBelveNexString(string encrypted, string invalidText, bool flag, ref string decrypted)
        {
            decrypted = string.Empty;
            return false;
        }
    }
}
