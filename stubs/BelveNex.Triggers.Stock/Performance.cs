// Stand-in for the maker's stock trigger definitions library: the Performance trigger type, its
// binder (the settings the product's editor writes) and its enums. Plain data, no logic.
using System;

namespace BelveNex.Triggers.Stock
{
    public class PerformanceTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public enum ThresholdOperator { GreaterThan, LessThan }

    /// <summary>Local: this machine; Name: the computer named in Computer.</summary>
    public enum ComputerType { Local, Name }

    public class PerformanceBinder : TriggerBinder
    {
        public string Category { get; set; }
        public string Counter { get; set; }
        public string Instance { get; set; } = string.Empty;
        public ComputerType ComputerType { get; set; }
        public string Computer { get; set; }
        public ThresholdOperator ThresholdOperator { get; set; }
        public double ThresholdValue { get; set; }
        /// <summary>How long the value must stay past the threshold; MinValue: no time span.</summary>
        public TimeSpan ThresholdSpan { get; set; } = TimeSpan.MinValue;

        /// <summary>A value already past the threshold fires at the first poll, unless set otherwise.</summary>
        public PerformanceBinder() { IgnoreExistingCondition = false; }
    }
}
