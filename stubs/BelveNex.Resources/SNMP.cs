// Stand-in for the maker's resource library: the SNMP trap trigger's messages.
namespace BelveNex.Resources.Triggers.SNMP
{
    public static class R
    {
        public const string StopTrapListening = "Cannot listen for SNMP traps: UDP port {0} is in use by another program. Stop the other trap listener or choose another trap port.";
    }
}
