/*
 * Checks the Database trigger end to end. Watch sets a binder up on a fresh table and runs each
 * step's SQL through Sql. After each step it polls the ChainHost until that step's condition on
 * the firings or the log holds, and the tests then compare the recorded actions and log lines.
 * Logged instead enables a binder against a server that refuses the login or cannot be reached,
 * and returns what was logged between Add and Dispose. FreePort supplies a loopback port where
 * nothing listens.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelveNex.Resources.Triggers.Database;
using BelveNex.Triggers.Stock.Binders;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace BelveNex.Triggers.Stock.Runtime.Tests
{
    /// <summary>
    /// No SQL Server can be had here: its servers are ports of this machine where nothing listens.
    /// Oracle's server is played by the PostgreSQL that .ci/run starts (PGPORT), with the role and
    /// database "triggers"; each test makes its own table.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Server in host:port/database form; when PGPORT is unset the port falls back to 5432.
        /// </summary>
        private static readonly string Oracle = "127.0.0.1:" + (Environment.GetEnvironmentVariable("PGPORT") ?? "5432") + "/triggers";

        private static void Sql(string text)
        {
            // Each statement gets a connection of its own that the using block closes, so no
            // connection is held between statements or shared with the trigger under test.
            using (var connection = new OracleConnection(new OracleConnectionStringBuilder { DataSource = Oracle, UserID = "triggers", Password = "triggers" }.ConnectionString))
            {
                connection.Open();
                using (var command = new OracleCommand(text, connection))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs each statement on a new table watched by an Oracle trigger, waiting after each until the host has it.</summary>
        private static ChainHost<DatabaseInstanceChain> Watch(DatabaseBinder binder, params (string Sql, Func<ChainHost<DatabaseInstanceChain>, bool> Done)[] steps)
        {
            binder.IsEnabled = true;
            binder.DatabaseType = DatabaseType.OracleDB;
            binder.Server = Oracle;
            binder.Username = binder.Password = "triggers";
            // Eight hex characters of a new Guid give each test a table of its own, e.g.
            // orders_3f9a1c2b, so tests never share a table.
            binder.Table = "orders_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The table is created before the host and the binder start, so the first step already
            // has a table to change.
            Sql(string.Format("CREATE TABLE {0} (id int, item text)", binder.Table));
            var host = new ChainHost<DatabaseInstanceChain>();
            try
            {
                // The using block disposes the host before the finally drops the table. The host
                // is still returned, because its Firings and Log lists stay readable after
                // Dispose.
                using (host)
                {
                    host.Add(binder);
                    foreach (var step in steps)
                    {
                        // Each step's SQL is a format string whose {0} becomes the table name.
                        Sql(string.Format(step.Sql, binder.Table));
                        // PollUntil already holds the Firings lock, and Done also runs under the
                        // Log lock, so a condition on either list reads it while no handler is
                        // adding to it. Each step has 15 s, and the statement text is the
                        // assertion's message.
                        Assert.True(host.PollUntil(() => { lock (host.Log) return step.Done(host); }, 15), step.Sql);
                    }
                }
            }
            finally
            {
                // IF EXISTS covers a test that dropped the table itself and ended before
                // recreating it.
                Sql("DROP TABLE IF EXISTS " + binder.Table);
            }
            return host;
        }

        /// <summary>
        /// Actions are read in the order the firings arrived.
        /// </summary>
        private static string[] Actions(ChainHost<DatabaseInstanceChain> host) => host.Firings.Select(f => f["Action"].ToString()).ToArray();

        [Fact]
        public void OracleTableChangesFireForTheFlagsThatAreSetAndAreLoggedForTheOthers()
        {
            // Delete is left unset, so the DELETE step waits for a log line starting with
            // Action:Delete rather than a firing. The count stays at 2 until ALTER makes it 3.
            var binder = new DatabaseBinder { Insert = true, Update = true, Alter = true };
            var host = Watch(binder,
                ("INSERT INTO {0} VALUES (1, 'pen'), (2, 'cap')", h => h.Firings.Count == 1),
                ("UPDATE {0} SET item = 'ink' WHERE id = 1", h => h.Firings.Count == 2),
                ("DELETE FROM {0} WHERE id = 2", h => h.Log.Any(l => l.StartsWith("Action:Delete"))),
                ("ALTER TABLE {0} ADD COLUMN qty int", h => h.Firings.Count == 3));
            Assert.Equal(new[] { "Insert", "Update", "Alter" }, Actions(host));
            Assert.Equal("Action=Insert; Type=Change; Source=Object; Table=" + binder.Table, host.Firings[0].ToString());
        }

        [Fact]
        public void OracleTableDroppedIsWatchedAgainOnceItIsBack()
        {
            var binder = new DatabaseBinder { Insert = true, Drop = true };
            // The log counts follow the expected log order. The start logs MonitorTable (1 line),
            // the drop logs NotMonitorTable (2 lines), and CREATE brings the table back and logs
            // MonitorTable again (3 lines).
            var host = Watch(binder,
                ("DROP TABLE {0}", h => h.Firings.Count == 1 && h.Log.Count == 2),
                ("CREATE TABLE {0} (id int)", h => h.Log.Count == 3),
                // The instance logs that it watches the table again just before it registers.
                ("SELECT pg_sleep(1)", h => true),
                ("INSERT INTO {0} VALUES (1)", h => h.Firings.Count == 2));
            Assert.Equal(new[] { "Drop", "Insert" }, Actions(host));
            string watched = string.Format(R.MonitorTable_f, binder.Table);
            Assert.Equal(new[] { watched, string.Format(R.NotMonitorTable_f, binder.Table), watched }, host.Log);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is released straight away so
            // the SQL Server tests find nothing listening there.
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
            // The host is disposed before its log is read, so anything logged during teardown is
            // included.
            using (host)
                Assert.NotNull(host.Add(binder));
            return host.Log.ToArray();
        }

        private static string Failed(string message) => string.Format(R.ErrorDatabaseFailed_f, message);

        [Fact]
        public void SqlServerThatCannotBeReachedIsLoggedAndTheTriggerStays()
        {
            // The comma before the port is SQL Server's host,port form.
            string[] log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.SQLServer, Server = "127.0.0.1," + FreePort(), Database = "db", Username = "u", Password = "p" });
            // Assert.Single proves there is exactly one failure line; StartsWith leaves the rest
            // of the client's message free.
            Assert.StartsWith(Failed("Snix_Connect"), Assert.Single(log));
        }

        [Fact]
        public void OracleRefusedLoginAndRefusedWindowsLogonAreLoggedAndDisposeGoesOn()
        {
            // Only the password is wrong here, so the refusal comes from the server's login check.
            string[] log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.OracleDB, Server = Oracle, Username = "triggers", Password = "wrong" });
            Assert.Equal(Failed("ORA-01017: invalid username/password; logon denied"), Assert.Single(log));

            log = Logged(new DatabaseBinder { DatabaseType = DatabaseType.SQLServer, Server = "127.0.0.1," + FreePort(), Database = "db", UseWindowsAuthentication = true, Username = @"CORP\nosuchuser", Password = "p" });
            // The first and last lines are checked separately, since more than one failure line
            // may be logged, up to Dispose.
            Assert.Equal(Failed("LogonUser failed for 'nosuchuser'."), log.First());
            Assert.Equal(Failed("LogonUser failed for 'nosuchuser'."), log.Last());
        }
    }
}
