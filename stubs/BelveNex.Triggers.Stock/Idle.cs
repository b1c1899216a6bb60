// Stand-in for the maker's stock trigger definitions library: the Idle trigger type and its binder
// (the settings the product's editor writes), with the members that the runtime reads. Plain data.
using System;

namespace BelveNex.Triggers.Stock
{
    public class IdleTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public class IdleBinder : TriggerBinder
    {
        /// <summary>How long no input must have come before the trigger fires.</summary>
        public TimeSpan Delay { get; set; }
    }
}
