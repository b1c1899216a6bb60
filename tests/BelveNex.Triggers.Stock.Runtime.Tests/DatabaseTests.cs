using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelveNex.Resources.Triggers.Database;
using BelveNex.Triggers.Stock.Binders;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>No database server can be had here: the servers are ports of this machine where nothing listens.</summary>
    public class DatabaseTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the trigger logs from its start to its host's Dispose.</summary>
        private static string[] Logged(DatabaseBinder binder)
        {
            binder.IsEnabled = true;
            binder.Table = "dbo.Orders";
            binder.Insert = true;
            var host = new ChainHost<DatabaseInstanceChain>();
            using (host)
                Assert.NotNull(host.Add(binder));
            return host.Log.ToArray();
        }

        private static string Failed(string message) => string.Format(R.ErrorDatabaseFailed_f, message);

        [Fact]
        public void SqlServerThatCannotBeReachedIsLoggedAndTheTriggerStays()
        {
            string[] log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.SQLServer, Server = "127.0.0.1," + FreePort(), Database = "db", Username = "u", Password = "p" });
            Assert.StartsWith(Failed("Snix_Connect"), Assert.Single(log));
        }

        [Fact]
        public void OracleWithoutListenerAndRefusedWindowsLogonAreLoggedAndDisposeGoesOn()
        {
            string[] log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.OracleDB, Server = "127.0.0.1:" + FreePort() + "/db", Username = "u", Password = "p" });
            Assert.StartsWith(Failed("ORA-12541"), Assert.Single(log));

            log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.SQLServer, Server = "127.0.0.1," + FreePort(), Database = "db", UseWindowsAuthentication = true, Username = @"CORP\nosuchuser", Password = "p" });
            Assert.Equal(Failed("LogonUser failed for 'nosuchuser'."), log.First());
            Assert.Equal(Failed("LogonUser failed for 'nosuchuser'."), log.Last());
        }
    }
}
