// Stand-in for Oracle's managed driver for the .NET Framework (Oracle.ManagedDataAccess), which
// NuGet does not serve here (only Oracle.ManagedDataAccess.Core, which net48 cannot use), with the
// members the Database trigger calls. No Oracle server can be had either: Open reaches for the
// listener that the Data Source names (EZ Connect: [//]host[:port][/service], port 1521) and fails
// as the driver does when no Oracle server answers there, with an OracleException. A command or a
// registration on the connection that never opened fails as on any closed connection.
using System;
using System.Data.Common;
using System.Net.Sockets;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleException : DbException
    {
        public OracleException(int number, string message) : base(string.Format("ORA-{0:00000}: {1}", number, message)) { Number = number; }
        public int Number { get; }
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
        private readonly string _DataSource;

        public OracleConnection(string connectionString)
        {
            _DataSource = new OracleConnectionStringBuilder { ConnectionString = connectionString }.DataSource;
        }

        public void Open()
        {
            string address = _DataSource.TrimStart('/').Split('/')[0];
            int colon = address.LastIndexOf(':');
            string host = colon < 0 ? address : address.Substring(0, colon);
            int port = 1521;
            if (host.Length == 0 || colon >= 0 && !int.TryParse(address.Substring(colon + 1), out port))
                throw new OracleException(12154, "TNS:could not resolve the connect identifier specified");
            try
            {
                using (TcpClient client = new TcpClient())
                    client.Connect(host, port);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
            {
                throw new OracleException(12541, string.Format("Cannot connect. No listener at host {0} port {1}.", host, port));
            }
            catch (SocketException e)
            {
                throw new OracleException(12545, string.Format("Connect failed because target host or object does not exist ({0}: {1}).", host, e.Message));
            }
            // Something listens there, but no Oracle server can be had: this driver speaks no Oracle Net.
            throw new OracleException(12537, string.Format("TNS:connection closed by {0} port {1}.", host, port));
        }

        public void Dispose() { }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection) { }
        public int ExecuteNonQuery() => throw new InvalidOperationException("Connection must be open for this operation");
        public void Dispose() { }
    }

    public enum OracleNotificationInfo { Insert, Delete, Update, Drop, Alter }
    public enum OracleNotificationType { Change }
    public enum OracleNotificationSource { Object }

    public class OracleNotificationEventArgs : EventArgs
    {
        public OracleNotificationInfo Info { get; }
        public OracleNotificationType Type { get; }
        public OracleNotificationSource Source { get; }
        public string[] ResourceNames { get; }
    }

    public delegate void OnChangeEventHandler(object sender, OracleNotificationEventArgs eventArgs);

    public class OracleDependency
    {
        public OracleDependency(OracleCommand command, bool isNotifiedOnce, long timeout, bool isPersistent) { }
        public static int Port { get; set; } = -1;
        public event OnChangeEventHandler OnChange;
        public void RemoveRegistration(OracleConnection connection) => throw new InvalidOperationException("Connection must be open for this operation");
    }
}
