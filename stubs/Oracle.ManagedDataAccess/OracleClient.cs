// Stand-in for Oracle's managed driver for the .NET Framework (Oracle.ManagedDataAccess), which
// NuGet does not serve here (only Oracle.ManagedDataAccess.Core, which net48 cannot use), and for
// an Oracle server, which cannot be had either: PostgreSQL plays the server, reached through Npgsql.
// Only the members the Database trigger calls. The Data Source is EZ Connect ([//]host[:port][/service],
// port 1521), the service naming the database; User Id and Password sign on. Failures come out as
// the driver's OracleExceptions: ORA-12541 (no listener), ORA-12545 (unknown host), ORA-12537
// (something else answers), ORA-12514 (no such database), ORA-01017 (logon refused), ORA-00942
// (no such table). An OracleDependency is registered when the command it
// was made with runs; it then runs that query again every half second on a connection of its own,
// and compares the columns and rows with the last result: rows added (Insert), changed (Update) or
// removed (Delete), the table gone (Drop, after which it stops) or its columns changed (Alter). It
// writes nothing into the database.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleException : DbException
    {
        public OracleException(int number, string message) : base(string.Format("ORA-{0:00000}: {1}", number, message)) { }

        /// <summary>The driver's error for what PostgreSQL or the socket reported; e itself when none fits.</summary>
        internal static Exception From(Exception e, string host, int port)
        {
            SocketException socket = e as SocketException ?? e.InnerException as SocketException;
            switch ((e as PostgresException)?.SqlState)
            {
                case PostgresErrorCodes.InvalidPassword:
                case PostgresErrorCodes.InvalidAuthorizationSpecification:
                    return new OracleException(1017, "invalid username/password; logon denied");
                case PostgresErrorCodes.UndefinedTable:
                    return new OracleException(942, "table or view does not exist");
                case PostgresErrorCodes.InvalidCatalogName:
                    return new OracleException(12514, "TNS:listener does not currently know of service requested in connect descriptor");
                case null when socket?.SocketErrorCode == SocketError.ConnectionRefused:
                    return new OracleException(12541, string.Format("Cannot connect. No listener at host {0} port {1}.", host, port));
                case null when socket != null:
                    return new OracleException(12545, string.Format("Connect failed because target host or object does not exist ({0}: {1}).", host, socket.Message));
                case null when e is NpgsqlException:
                    return new OracleException(12537, string.Format("TNS:connection closed by {0} port {1}.", host, port));
            }
            return e;
        }
    }

    public class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
        public string UserID { get => Get("User Id"); set => this["User Id"] = value; }
        public string Password { get => Get("Password"); set => this["Password"] = value; }
        private string Get(string key) => TryGetValue(key, out object value) ? (string)value : "";
    }

    public class OracleConnection : IDisposable
    {
        internal readonly string ConnectionString;
        internal NpgsqlConnection Server;
        internal string Host;
        internal int Port = 1521;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public void Open()
        {
            var builder = new OracleConnectionStringBuilder { ConnectionString = ConnectionString };
            string[] parts = builder.DataSource.TrimStart('/').Split('/');
            int colon = parts[0].LastIndexOf(':');
            Host = colon < 0 ? parts[0] : parts[0].Substring(0, colon);
            if (Host.Length == 0 || colon >= 0 && !int.TryParse(parts[0].Substring(colon + 1), out Port))
                throw new OracleException(12154, "TNS:could not resolve the connect identifier specified");
            // Enlist off: no System.Transactions scope is used here, and under Mono a WCF listener
            // (SharePoint's) leaves a completed scope on its threads, where Transaction.Current throws.
            var server = new NpgsqlConnectionStringBuilder { Host = Host, Port = Port, Username = builder.UserID, Password = builder.Password, Enlist = false };
            if (parts.Length > 1) server.Database = parts[1];
            Server = new NpgsqlConnection(server.ConnectionString);
            try
            {
                Server.Open();
            }
            catch (Exception e)
            {
                Dispose();
                throw OracleException.From(e, Host, Port);
            }
        }

        public void Dispose()
        {
            Server?.Dispose();
            Server = null;
        }
    }

    public class OracleCommand : IDisposable
    {
        internal readonly string CommandText;
        internal readonly OracleConnection Connection;
        internal OracleDependency Dependency;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public int ExecuteNonQuery()
        {
            if (Connection.Server == null)
                throw new InvalidOperationException("Connection must be open for this operation");
            try
            {
                // A query with a dependency registers it: its result is the first one compared.
                if (Dependency != null)
                {
                    Dependency.Register(this);
                    return -1;
                }
                using (var command = new NpgsqlCommand(CommandText, Connection.Server))
                    return command.ExecuteNonQuery();
            }
            catch (PostgresException e)
            {
                throw OracleException.From(e, Connection.Host, Connection.Port);
            }
        }

        public void Dispose() { }
    }

    public enum OracleNotificationInfo { Insert, Delete, Update, Drop, Alter }
    public enum OracleNotificationType { Change }
    public enum OracleNotificationSource { Object }

    public class OracleNotificationEventArgs : EventArgs
    {
        internal OracleNotificationEventArgs(OracleNotificationInfo info, string resourceName)
        {
            Info = info;
            ResourceNames = new[] { resourceName };
        }

        public OracleNotificationInfo Info { get; }
        public OracleNotificationType Type { get; } = OracleNotificationType.Change;
        public OracleNotificationSource Source { get; } = OracleNotificationSource.Object;
        public string[] ResourceNames { get; }
    }

    public delegate void OnChangeEventHandler(object sender, OracleNotificationEventArgs eventArgs);

    public class OracleDependency
    {
        private const int PollMilliseconds = 500;
        private readonly object _Lock = new object();
        private string _ConnectionString;
        private string _Query;
        private string _Table;
        private Timer _Timer;
        private string[] _Columns;
        private List<string> _Rows;

        public OracleDependency(OracleCommand command, bool isNotifiedOnce, long timeout, bool isPersistent)
        {
            command.Dependency = this;
        }

        public static int Port { get; set; } = -1;
        public event OnChangeEventHandler OnChange;

        /// <summary>The command has run: from now on its query's result is watched.</summary>
        internal void Register(OracleCommand command)
        {
            lock (_Lock)
            {
                _ConnectionString = command.Connection.ConnectionString;
                _Query = command.CommandText;
                _Table = Regex.Match(_Query, @"\bFROM\s+(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
                Read(command.Connection.Server, out _Columns, out _Rows);
                _Timer?.Dispose();
                _Timer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
            }
        }

        public void RemoveRegistration(OracleConnection connection)
        {
            if (connection.Server == null)
                throw new InvalidOperationException("Connection must be open for this operation");
            lock (_Lock)
            {
                _Timer?.Dispose();
                _Timer = null;
            }
        }

        private void Read(NpgsqlConnection server, out string[] columns, out List<string> rows)
        {
            using (var command = new NpgsqlCommand(_Query, server))
            using (var reader = command.ExecuteReader())
            {
                columns = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + " " + reader.GetDataTypeName(i)).ToArray();
                rows = new List<string>();
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    rows.Add(string.Join("\u001f", values.Select(v => v is DBNull ? "\u001e" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
        }

        private void Poll(object state)
        {
            var changes = new List<OracleNotificationInfo>();
            lock (_Lock)
            {
                if (_Timer == null) return;
                string[] columns;
                List<string> rows;
                try
                {
                    using (var connection = new OracleConnection(_ConnectionString))
                    {
                        connection.Open();
                        Read(connection.Server, out columns, out rows);
                    }
                }
                catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable)
                {
                    // The table is gone, and the registration with it.
                    _Timer.Dispose();
                    _Timer = null;
                    changes.Add(OracleNotificationInfo.Drop);
                    columns = null;
                    rows = null;
                }
                catch (Exception)
                {
                    // The server could not be asked this time; the next poll asks again.
                    columns = _Columns;
                    rows = _Rows;
                }
                if (columns != null && !columns.SequenceEqual(_Columns))
                    changes.Add(OracleNotificationInfo.Alter);
                else if (rows != null)
                {
                    var removed = new List<string>(_Rows);
                    var added = rows.Where(row => !removed.Remove(row)).ToList();
                    int changed = Math.Min(added.Count, removed.Count);
                    if (changed > 0) changes.Add(OracleNotificationInfo.Update);
                    if (added.Count > changed) changes.Add(OracleNotificationInfo.Insert);
                    if (removed.Count > changed) changes.Add(OracleNotificationInfo.Delete);
                }
                _Columns = columns;
                _Rows = rows;
            }
            foreach (OracleNotificationInfo info in changes)
                OnChange?.Invoke(this, new OracleNotificationEventArgs(info, _Table));
            lock (_Lock)
                _Timer?.Change(PollMilliseconds, Timeout.Infinite);
        }
    }
}
