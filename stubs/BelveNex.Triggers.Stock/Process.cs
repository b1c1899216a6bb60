// Stand-in for the maker's stock trigger definitions library: the Process trigger type, its binder
// (the settings the product's editor writes), its state enum and the enum's parameter text, with the
// members that the runtime reads. Plain data.
namespace BelveNex.Triggers.Stock
{
    public class ProcessTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>What happens to a process that fires the trigger.</summary>
    public enum ProcessState { ServiceStarted, ServiceStoppped, Phrozen }

    public static class ProcessStateExtensions
    {
        /// <summary>The state's text in the Action parameter.</summary>
        public static string GetParameter(this ProcessState state)
        {
            return state == ProcessState.ServiceStarted ? "Started" : state == ProcessState.ServiceStoppped ? "Stopped" : "Not Responding";
        }
    }

    public class ProcessBinder : TriggerBinder
    {
        /// <summary>Wildcard text matched against the process's name, executable and path.</summary>
        public string ProcessName { get; set; }
        public ProcessState Action { get; set; }
        /// <summary>Started fires only for the first of several matching processes, Stopped only when the last is gone.</summary>
        public bool TriggerOnce { get; set; }
        /// <summary>Stopped: armed from the start.</summary>
        public bool Started { get; set; }
    }
}
