// Stand-in for the maker's resource library (BelveNex.Resources): the Performance trigger's
// messages, with the names the runtime reads.
namespace BelveNex.Resources.Triggers.Performance
{
    public static class R
    {
        public const string ErrorMissingCategory = "No performance counter category is specified.";
        public const string ErrorMissingCounter = "No performance counter is specified.";
        public const string ErrorInvalidCategory = "The performance counter category does not exist.";
        public const string ErrorInvalidCounter = "The performance counter does not exist in its category on that computer.";
        public const string ErrorCounterLookupError_f = "The performance counter could not be looked up: {0}";
    }
}
