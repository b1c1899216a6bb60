// Stand-in for the maker's stock trigger definitions library: the EventLog trigger type and its
// binder (the settings the product's editor writes). Plain data, no logic.
using System.Diagnostics;

namespace BelveNex.Triggers.Stock
{
    public class EventLogTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public class EventLogBinder : TriggerBinder
    {
        public string LogName { get; set; } = "Application";
        /// <summary>The sources that fire, in the product's wildcards; empty: any source.</summary>
        public string Source { get; set; }
        /// <summary>The entry type that fires; null: any type.</summary>
        public EventLogEntryType? EntryType { get; set; }
    }
}
