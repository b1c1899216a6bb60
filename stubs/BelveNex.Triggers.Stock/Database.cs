// Stand-in for the maker's stock trigger definitions library: the Database trigger type, its
// binder (the settings the product's editor writes) and its enum. Plain data, no logic.
namespace BelveNex.Triggers.Stock
{
    public class DatabaseTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public enum DatabaseType { SQLServer, OracleDB }

    public class DatabaseBinder : TriggerBinder
    {
        public DatabaseType DatabaseType { get; set; }
        /// <summary>SQL Server: its data source (host,port or host\instance); Oracle: its data source.</summary>
        public string Server { get; set; }
        public string Database { get; set; }
        /// <summary>SQL Server: connect as the Windows account Username ([domain\]user or user@domain) with Password.</summary>
        public bool UseWindowsAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Table { get; set; }
        /// <summary>Oracle: the port notifications are received on; -1 leaves it as it is.</summary>
        public int NotificationPort { get; set; } = -1;
        public bool Insert { get; set; }
        public bool Update { get; set; }
        public bool Delete { get; set; }
        public bool Drop { get; set; }
        public bool Alter { get; set; }
    }
}
