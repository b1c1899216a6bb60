using BelveNex.Resources.Triggers.Database;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data.SqlClient;
using System.Text;
using System.Timers;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Permissions;
using System.Data;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    /// <summary>
    /// Watches one table for change notifications. SQL Server uses SqlDependency and Oracle uses
    /// OracleDependency. After a drop, a timer polls until the table is back and then watching
    /// resumes.
    /// </summary>
    public class DatabaseInstance : TriggerInstance
    {
        private string ConnectionString { get; set; }
        private string CommandText { get; set; }

        private OracleDependency _OracleDependency { get; set; }
        /// <summary>
        /// Whether this trigger holds a SqlDependency.Start. The listener is shared by every trigger
        /// with the same connection string and ends only after as many Stops as Starts, so each
        /// trigger stops only its own start, once.
        /// </summary>
        private bool _SqlDependencyStarted;
        /// <summary>
        /// This trigger's pending registration. A stop cannot cancel it, and the shared listener
        /// still delivers it, so a notification for any other one is ignored.
        /// </summary>
        private SqlDependency _SqlDependency;

        System.Timers.Timer TableWatcherTimer = null;
        /// <summary>
        /// The poll period, in milliseconds, for checking whether a dropped table exists again.
        /// </summary>
        int Interval = 5000;
        /// <summary>
        /// Whether the trigger was disabled while the timer waited for a dropped table; it waits
        /// again once enabled.
        /// </summary>
        bool WaitingForTable = false;

        public DatabaseInstance()
        {
            Initialized += DatabaseInstance_Initialized;
            Evaluating += DatabaseInstance_Evaluating;
            Enabled += DatabaseInstance_Enabled;
            Disabled += DatabaseInstance_Disabled;

            TableWatcherTimer = new System.Timers.Timer();
            // The timer is created stopped; it starts only after a drop notification.
            TableWatcherTimer.Elapsed += TableWatcherTimer_Elapsed;
            TableWatcherTimer.Interval = Interval;
        }

        protected DatabaseBinder DatabaseBinder => (DatabaseBinder)Binder;

        private void DatabaseInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            //Create connection string when the the database is configured
            if (DatabaseBinder.DatabaseType == DatabaseType.SQLServer)
            {
                GetSQLConnectionString();
            }
            else if (DatabaseBinder.DatabaseType == DatabaseType.OracleDB)
            {
                GetOracleConnectionString();
            }
        }

        /// <summary>
        /// With Windows authentication no user or password goes into the string; the stored account
        /// is used through impersonation instead.
        /// </summary>
        private void GetSQLConnectionString()
        {
            var builder = new SqlConnectionStringBuilder();

            builder.DataSource = DatabaseBinder.Server;
            builder.InitialCatalog = DatabaseBinder.Database;
            if (DatabaseBinder.UseWindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = DatabaseBinder.Username;
                builder.Password = DatabaseBinder.Password;
            }
            ConnectionString = builder.ConnectionString;
        }

        private void GetOracleConnectionString()
        {
            var builder = new OracleConnectionStringBuilder();
            builder.DataSource = DatabaseBinder.Server;
            builder.UserID = DatabaseBinder.Username;
            builder.Password = DatabaseBinder.Password;
            ConnectionString = builder.ConnectionString;
        }

        private void DatabaseInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
        {
            // Evaluation always answers REMOVE; firing happens only from the notification
            // handlers.
            args.Status = EvaluationResult.REMOVE;
        }

        private void DatabaseInstance_Enabled(object sender, InstanceEnabledEventArgs args)
        {
            try
            {
                //Start dependency when the instance is enabled
                if (WaitingForTable)
                    TableWatcherTimer.Start();
                else
                {
                    StartDependency();

                    LogFormat(R.MonitorTable_f, DatabaseBinder.Table);
                }
            }
            catch (Exception e)
            {
                LogFormat(R.ErrorDatabaseFailed_f, e.Message);
            }

        }

        private void StartDependency()
        {
            if (DatabaseBinder.DatabaseType == DatabaseType.SQLServer)
            {
                // The table may have been altered or recreated since its columns were read.
                CommandText = null;
                // Under Windows authentication the dependency must start while impersonating, so
                // the connection runs as the stored account.
                if (DatabaseBinder.UseWindowsAuthentication)
                {
                    using (var imp = new Impersonator(DatabaseBinder.Username, DatabaseBinder.Password))
                    {
                        // Without SqlClient permission the method returns quietly, and the caller
                        // still logs that the table is being monitored.
                        if (DoesUserHavePermission() == false)
                            return;
                        // Stopping first releases this trigger's own start, if it still holds one,
                        // before a new one starts.
                        if (_SqlDependencyStarted)
                            SqlDependency.Stop(ConnectionString);
                        SqlDependency.Start(ConnectionString);
                        _SqlDependencyStarted = true;
                        MonitorSqlQuery();
                    }
                }
                else
                {
                    if (_SqlDependencyStarted)
                        SqlDependency.Stop(ConnectionString);
                    SqlDependency.Start(ConnectionString);
                    _SqlDependencyStarted = true;
                    MonitorSqlQuery();
                }
            }
            else if (DatabaseBinder.DatabaseType == DatabaseType.OracleDB)
            {
                MonitorOracleQuery();
            }
        }

        private void MonitorOracleQuery()
        {
            using (var connection = new OracleConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new OracleCommand(GetOracleCommandText(), connection))
                {
                    _OracleDependency = new OracleDependency(command, false, 0, false);

                    // A port of -1 leaves the static OracleDependency port unchanged. That port is
                    // shared by the whole process, so one trigger's setting affects every other
                    // Oracle trigger.
                    if (DatabaseBinder.NotificationPort != -1)
                    {
                        if (OracleDependency.Port != DatabaseBinder.NotificationPort)
                        {
                            OracleDependency.Port = DatabaseBinder.NotificationPort;
                        }
                    }

                    _OracleDependency.OnChange += new Oracle.ManagedDataAccess.Client.OnChangeEventHandler(oracleDependency_OnChange);
                    // Running the command is what registers the query for notification.
                    command.ExecuteNonQuery();
                }
            }
        }

        private void DatabaseInstance_Disabled(object sender, InstanceDisabledEventArgs args)
        {
            // A disabled trigger's timer restarts no watch.
            WaitingForTable = TableWatcherTimer.Enabled;
            TableWatcherTimer.Stop();
            StopDependency();
        }

        private void StopDependency()
        {
            if (DatabaseBinder.DatabaseType == DatabaseType.SQLServer)
            {
                // Like the Oracle registration below, this trigger's start is stopped once, so a
                // second stop (Dispose after Disabled, or after a drop) ends no other trigger's
                // listener. Its pending registration is dropped.
                _SqlDependency = null;
                if (!_SqlDependencyStarted)
                    return;
                if (DatabaseBinder.UseWindowsAuthentication)
                {
                    using (var imp = new Impersonator(DatabaseBinder.Username, DatabaseBinder.Password))
                    {
                        SqlDependency.Stop(ConnectionString);
                    }
                }
                else
                {
                    SqlDependency.Stop(ConnectionString);
                }
                _SqlDependencyStarted = false;
            }
            else if (DatabaseBinder.DatabaseType == DatabaseType.OracleDB)
            {
                // The Oracle registration is removed once and then cleared, so a second stop does
                // nothing.
                if (_OracleDependency != null)
                {
                    using (var connection = new OracleConnection(ConnectionString))
                    {
                        connection.Open();
                        _OracleDependency.RemoveRegistration(connection);
                        _OracleDependency = null;
                    }
                }
            }
        }

        private static bool DoesUserHavePermission()
        {
            try
            {
                var permissions = new SqlClientPermission(PermissionState.Unrestricted);
                permissions.Demand();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A SqlDependency fires only once, so this runs again after every notification but a drop
        /// or a failed subscription to re-register.
        /// </summary>
        private void MonitorSqlQuery()
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = GetSQLCommandText(connection);
                    // Clearing any existing notification request lets the new SqlDependency attach
                    // its own.
                    command.Notification = null;
                    var dependency = new SqlDependency(command);
                    _SqlDependency = dependency;
                    dependency.OnChange += new System.Data.SqlClient.OnChangeEventHandler(sqlDependency_OnChange);
                    // The reader has to be executed for the subscription to register; its rows are
                    // not used.
                    using (command.ExecuteReader())
                    {
                    }
                }
            }
        }

        private string GetSQLCommandText(SqlConnection cn)
        {
            // The column list is built once and cached until a start or an Alter notification
            // clears it.
            if (string.IsNullOrWhiteSpace(CommandText))
            {
                List<string> fields = new List<string>();
                // "where 1=0" returns the table's schema without any rows.
                using (SqlCommand command = new SqlCommand(string.Format("select * from {0} where 1=0", DatabaseBinder.Table)))
                {
                    command.Connection = cn;

                    using (var reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string dataType = reader.GetDataTypeName(i);
                            // Columns of type text, ntext and image are left out; the query is
                            // built only from the remaining columns.
                            if (!dataType.Equals("text", StringComparison.InvariantCultureIgnoreCase)
                                && !dataType.Equals("ntext", StringComparison.InvariantCultureIgnoreCase)
                                && !dataType.Equals("image", StringComparison.InvariantCultureIgnoreCase))
                            {
                                string fieldName = reader.GetName(i);
                                // Every name is bracketed, its ] doubled, so reserved words and
                                // names with special characters make a valid query too.
                                fieldName = string.Format("[{0}]", fieldName.Replace("]", "]]"));
                                fields.Add(fieldName);
                            }
                        }
                    }
                }
                CommandText = string.Format("SELECT {0} FROM {1}", string.Join(",", fields.ToArray()), DatabaseBinder.Table);
            }
            return CommandText;
        }

        private string GetOracleCommandText()
        {
            if (string.IsNullOrWhiteSpace(CommandText))
            {                
                CommandText = "SELECT * FROM " + DatabaseBinder.Table;
            }
            return CommandText;
        }

        private void sqlDependency_OnChange(object sender, SqlNotificationEventArgs e)
        {            
            // A registration made before this trigger was disabled, disposed or registered again.
            if (sender != _SqlDependency)
                return;
            // Each change type fires only if the binder enables it; any other notification is just
            // logged. This includes subscription errors such as an invalid query.
            if (e.Info == SqlNotificationInfo.Insert && DatabaseBinder.Insert
                || e.Info == SqlNotificationInfo.Delete && DatabaseBinder.Delete
                || e.Info == SqlNotificationInfo.Update && DatabaseBinder.Update
                || e.Info == SqlNotificationInfo.Drop && DatabaseBinder.Drop
                || e.Info == SqlNotificationInfo.Alter && DatabaseBinder.Alter)
            {
                FiringParameters parameters = new FiringParameters();
                parameters.Add("Action", e.Info);
                parameters.Add("Type", e.Type);
                parameters.Add("Source", e.Source);
                parameters.Add("Table", DatabaseBinder.Table);
                FireTrigger(parameters);
            }
            else
            {
                StringBuilder contentBuilder = new StringBuilder();
                contentBuilder.AppendLine("Action:" + e.Info);
                contentBuilder.AppendLine("Type:" + e.Type);
                contentBuilder.AppendLine("Source:" + e.Source);
                contentBuilder.AppendLine("Table:" + DatabaseBinder.Table);
                Log(contentBuilder.ToString());
            }

            //if table or database is dropped, we have to stop dependency as table is invalidated
            SqlDependency dependency = sender as SqlDependency;
            // The one-shot dependency is detached before re-registering, so handlers don't pile
            // up.
            dependency.OnChange -= sqlDependency_OnChange;
            // An Alter can remove or rename a column: the next registration reads the columns again.
            if (e.Info == SqlNotificationInfo.Alter)
                CommandText = null;
            if (e.Info == SqlNotificationInfo.Drop)
            {
                //Notify user that dependency was stopped due to table drop
                LogFormat(R.NotMonitorTable_f, DatabaseBinder.Table);

                // After a drop, re-subscribing would fail immediately, so watching stops until the
                // timer sees the table again.
                StopDependency();

                //Do timer stuff to check if table still exists after given interval. Then we can restart the dependency to monitor the table
                TableWatcherTimer.Start();
            }
            // A subscription that failed (an invalid query) would fail again the same way, so it is
            // not registered again; the notification above is logged.
            else if (e.Type != SqlNotificationType.Subscribe)
                Task.Factory.StartNew(() =>
                {
                    // It registers as the stored account, as StartDependency does, and a failure is
                    // logged as a start's is instead of being lost in the task.
                    try
                    {
                        if (DatabaseBinder.UseWindowsAuthentication)
                        {
                            using (var imp = new Impersonator(DatabaseBinder.Username, DatabaseBinder.Password))
                            {
                                MonitorSqlQuery();
                            }
                        }
                        else
                        {
                            MonitorSqlQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFormat(R.ErrorDatabaseFailed_f, ex.Message);
                    }
                });
        }

        private void oracleDependency_OnChange(object sender, OracleNotificationEventArgs e)
        {
            if (e.Info == OracleNotificationInfo.Insert && DatabaseBinder.Insert
                || e.Info == OracleNotificationInfo.Delete && DatabaseBinder.Delete
                || e.Info == OracleNotificationInfo.Update && DatabaseBinder.Update
                || e.Info == OracleNotificationInfo.Drop && DatabaseBinder.Drop
                || e.Info == OracleNotificationInfo.Alter && DatabaseBinder.Alter)
            {
                FiringParameters parameters = new FiringParameters();
                parameters.Add("Action", e.Info);
                parameters.Add("Type", e.Type);
                parameters.Add("Source", e.Source);
                // Oracle reports the affected resource names, so these are used instead of the
                // configured table name.
                parameters.Add("Table", string.Join(",", e.ResourceNames));
                FireTrigger(parameters);
            }
            else
            {
                StringBuilder contentBuilder = new StringBuilder();
                contentBuilder.AppendLine("Action:" + e.Info);
                contentBuilder.AppendLine("Type:" + e.Type);
                contentBuilder.AppendLine("Source:" + e.Source);
                contentBuilder.AppendLine("Table:" + string.Join(",", e.ResourceNames));
                Log(contentBuilder.ToString());
            }

            //This is when the table or db is dropped

            if (e.Info == OracleNotificationInfo.Drop)
            {
                //Notify user that dependency was stopped due to table drop
                LogFormat(R.NotMonitorTable_f, DatabaseBinder.Table);

                StopDependency();

                //Do timer stuff to check if table still exists after given interval. Then we can restart the dependency to monitor the table
                TableWatcherTimer.Start();
            }

        }

        public override void Dispose()
        {
            base.Dispose();
            Initialized -= DatabaseInstance_Initialized;
            Evaluating -= DatabaseInstance_Evaluating;
            Enabled -= DatabaseInstance_Enabled;
            Disabled -= DatabaseInstance_Disabled;
            // The timer goes first, so it restarts no watch after disposal.
            TableWatcherTimer.Dispose();
            // The dependency is stopped even while the instance is enabled, so no notifications
            // arrive after disposal. A stop that fails (a logon refused) is logged, as a start's is.
            try
            {
                StopDependency();
            }
            catch (Exception e)
            {
                LogFormat(R.ErrorDatabaseFailed_f, e.Message);
            }
        }

        private void TableWatcherTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick keeps polling until the table is back; errors only count as "not yet".
            if (IsTableAvailable())
            {
                LogFormat(R.MonitorTable_f, DatabaseBinder.Table);
                // The timer is switched off before restarting, so a slow restart isn't followed by
                // a second StartDependency from the next tick.
                TableWatcherTimer.Enabled = false;
                try
                {
                    StartDependency();
                }
                catch (Exception ex)
                {
                    // A restart that fails is logged, and the timer tries again at its next tick.
                    LogFormat(R.ErrorDatabaseFailed_f, ex.Message);
                    TableWatcherTimer.Enabled = true;
                }
            }
        }

        private bool IsTableAvailable()
        {
            bool available = false;
            try
            {
                if (DatabaseBinder.DatabaseType == DatabaseType.SQLServer)
                {
                    if (DatabaseBinder.UseWindowsAuthentication)
                    {
                        using (var imp = new Impersonator(DatabaseBinder.Username, DatabaseBinder.Password))
                        {
                            available = CheckSqlTableExist();
                        }
                    }
                    else
                    {
                        available = CheckSqlTableExist();
                    }
                }
                else if (DatabaseBinder.DatabaseType == DatabaseType.OracleDB)
                {
                    available = CheckOracleTableExist();
                }
            }
            catch { }
            return available;
        }

        private bool CheckOracleTableExist()
        {
            bool available = false;
            using (var connection = new OracleConnection(ConnectionString))
            {
                connection.Open();
                // "WHERE 1=2" succeeds without reading any rows, so a successful run only proves
                // the table exists.
                using (var command = new OracleCommand(string.Format("SELECT 1 FROM {0} WHERE 1=2", DatabaseBinder.Table), connection))
                {
                    command.ExecuteNonQuery();
                    available = true;
                }
            }
            return available;
        }

        private bool CheckSqlTableExist()
        {
            bool available = false;
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(string.Format("SELECT 1 FROM {0} WHERE 1=2", DatabaseBinder.Table), connection))
                {
                    command.ExecuteNonQuery();
                    available = true;
                }
            }
            return available;
        }
    }
}
