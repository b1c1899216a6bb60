// Stand-in for the maker's stock trigger definitions library: the WMI trigger type and its binder
// (the settings the product's editor writes). Plain data, no logic.
namespace BelveNex.Triggers.Stock
{
    public class WMITrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public class WMIBinder : TriggerBinder
    {
        /// <summary>A WQL query; the trigger's condition holds while it returns objects.</summary>
        public string Query { get; set; }
    }
}
