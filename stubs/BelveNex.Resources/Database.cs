// Stand-in for the maker's resource library (BelveNex.Resources): the Database trigger's messages.
namespace BelveNex.Resources.Triggers.Database
{
    public static class R
    {
        public const string MonitorTable_f = "Monitoring table {0}.";
        public const string NotMonitorTable_f = "Table {0} was dropped; it is not monitored until it exists again.";
        public const string ErrorDatabaseFailed_f = "The database could not be watched: {0}";
    }
}
