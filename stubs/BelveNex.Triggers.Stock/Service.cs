// Stand-in for the maker's stock trigger definitions library: the Service trigger type, its binder
// (the settings the product's editor writes) and its enum, with the members that the runtime reads.
// Plain data, no logic.
namespace BelveNex.Triggers.Stock
{
    public class ServiceTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>What happens to a service that fires the trigger.</summary>
    public enum ServiceState { Start, Stop, Pause, Resume, CrashStop, Install, Uninstall }

    public class ServiceBinder : TriggerBinder
    {
        /// <summary>Wildcard text matched against the services' display names.</summary>
        public string ServiceName { get; set; }
        public ServiceState Action { get; set; }
        /// <summary>With existing conditions honoured, Stop and Pause fire at enable only if false.</summary>
        public bool MustBeRunning { get; set; }
    }
}
