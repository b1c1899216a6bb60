/*
 * Registers SharePoint event listeners for one trigger by running an external client as a
 * configured user, then fires the trigger when a matching SharePoint event is handed to it. On
 * initialization it builds the event name list from the binder's flags, resolves credentials (from
 * the chain's callback in Default mode) and runs the client's add command. Incoming events arrive
 * through HandleTrigger, which checks site, list and event name before firing. The event list is
 * shared state: a missing default user, a non-zero exit code or an exception clears it, so that
 * instance then fires nothing and removes nothing. On Dispose the client's delete command runs
 * only for events that no other instance in the chain still reports.
 */
using BelveNex.Resources.Triggers.SharePoint;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Helpers;
using BelveNex.Triggers.Stock.Runtime.Instances.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Utilities.v11;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    public class SharePointInstance : TriggerInstance
    {

        #region Constructors

        /// <summary>
        /// Set once in the constructor, so every launch of the client reads the same listener port
        /// source.
        /// </summary>
        private readonly ISharePointHelper _sharePointHelper;
        /// <summary>
        /// Filled by LoadEvents and emptied again whenever registration fails; Verify and listener
        /// removal both read it, so it doubles as the record of what was registered.
        /// </summary>
        private readonly List<string> _eventNames = new List<string>();
        /// <summary>
        /// The public constructor passes null, which makes the internal one create a default
        /// SharePointHelper.
        /// </summary>
        public SharePointInstance() : this(null) { }

        /// <summary>
        /// Lets a different ISharePointHelper be supplied; only the listener port is taken from it
        /// in this class.
        /// </summary>
        internal SharePointInstance(ISharePointHelper helper)
        {
            _sharePointHelper = helper ?? new SharePointHelper();
            Initialized += SharePointInstance_Initialized;
            Evaluating += SharePointInstance_Evaluating;

        }

        #endregion

        #region Properties

        /// <summary>
        /// Casts the owning chain, so this throws if the instance belongs to any other chain type;
        /// the value is passed to the client as its -n argument.
        /// </summary>
        private string Data => ((SharePointInstanceChain)InstanceList).Data;
        protected SharePointBinder SharePointBinder => (SharePointBinder)Binder;
        /// <summary>
        /// A read-only view over the live list, so it reflects later clears.
        /// </summary>
        internal IReadOnlyCollection<string> Events => _eventNames.AsReadOnly();
        internal string SiteURL => SharePointBinder.SiteURL ?? string.Empty;
        internal string List => SharePointBinder.List ?? string.Empty;

        #endregion

        #region Event Handlers
        private void SharePointInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
        {
            // Every evaluation reports REMOVE; firing happens only through HandleTrigger.
            args.Status = EvaluationResult.REMOVE;
        }
        private void SharePointInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            // Any exception here is caught below, clears the events and is logged, so
            // initialization never throws to the caller.
            try
            {
                LoadEvents();
                // In Default mode the binder's credentials are overwritten from the chain's
                // callback; without a chain or callback the binder keeps its own values.
                if (SharePointBinder.UserMode == FileUserMode.Default)
                {
                    if (InstanceList != null && InstanceList.Callback != null)
                    {
                        SharePointBinder.Username = InstanceList.Callback.GetDefaultUserName();
                        SharePointBinder.Domain = InstanceList.Callback.GetDefaultDomain();
                        string encryptedPassword= InstanceList.Callback.GetDefaultPassword();
                        // A blank stored password leaves the binder's password as it was;
                        // otherwise the decrypted text arrives through the ref argument.
                        if (!string.IsNullOrWhiteSpace(encryptedPassword))
                        {
                            var stringManager = new StringManager();
                            string decryptedPassword = string.Empty;
                            stringManager.DecryptBelveNexString(encryptedPassword, "Invalid variable", false, ref decryptedPassword);
                            SharePointBinder.Password = decryptedPassword;
                        }
                    

                        // Without a default user nothing is registered, and clearing the events
                        // makes Verify reject every event and disposal remove nothing.
                        if (string.IsNullOrWhiteSpace(SharePointBinder.Username))
                        {
                            LogFormat(R.ErrorSharePointFailed_f, $"Please specify default agent user. Trigger { Id}");
                            _eventNames.Clear();
                            return;
                        }
                    }
                }

                // Other user modes register no listeners at all, though LoadEvents has still
                // filled the event list.
                if (SharePointBinder.UserMode == FileUserMode.OtherUser || SharePointBinder.UserMode == FileUserMode.Default)
                {
                    if (!string.IsNullOrWhiteSpace(SharePointBinder.Username))
                    {
                        // A domain-qualified name is split into its parts, for example
                        // "CORP\jsmith" gives domain CORP and user jsmith, and "jsmith@corp" gives
                        // user jsmith and domain corp; only the first two parts of the split are
                        // used.
                        if (SharePointBinder.Username.Contains("\\"))
                        {
                            string[] values = SharePointBinder.Username.Split('\\');
                            SharePointBinder.Domain = values[0];
                            SharePointBinder.Username = values[1];
                        }
                        else if (SharePointBinder.Username.Contains("@"))
                        {
                            string[] values = SharePointBinder.Username.Split('@');
                            SharePointBinder.Username = values[0];
                            SharePointBinder.Domain = values[1];
                        }

                        // The port is read before the launch so the same number goes into both the
                        // command and the log message.
                        var listenerPort = _sharePointHelper.GetListenerPort();
                        var listTitle = string.IsNullOrWhiteSpace(SharePointBinder.List) ? string.Empty : $" -l \"{ SharePointBinder.List}\"";
                        // For example, with ItemAdded and ItemDeleted selected and a list named
                        // Docs, the tail reads "-e ItemAdded ItemDeleted -l "Docs" -p" followed by
                        // the port; with a blank list the -l option is left out.
                        var cmd = $"BelveNex.Triggers.SPEventClient.exe add -n {Data} -i {Id} -s \"{SharePointBinder.SiteURL}\" -e {string.Join(" ", _eventNames)}{listTitle} -p {listenerPort}";
                        var outCome = Win32.LaunchProcessAsUser(cmd, SharePointBinder.Domain, SharePointBinder.Username, SharePointBinder.Password);
                        // Only exit code 0 counts as success; the log line differs by scope.
                        if (outCome == 0)
                        {
                            if (SharePointBinder.Scope == ScopeType.Site)
                                LogFormat($"Monitoring SharePoint site {SharePointBinder.SiteURL} using port {listenerPort} for following events : {string.Join(",", _eventNames)} : Trigger {Id}");
                            else
                                LogFormat($"Monitoring SharePoint list {SharePointBinder.List} using port {listenerPort} on site {SharePointBinder.SiteURL} for following events : {string.Join(",", _eventNames)} : Trigger {Id}");
                        }
                        else
                        {
                            // A failed add leaves no registered events, so the list is emptied to
                            // match.
                            _eventNames.Clear();
                            LogFormat(R.ErrorSharePointFailed_f, $"Trigger {Id}: Exit code {outCome}");
                        }

                    }
                }




            }
            catch (Exception ex)
            {
                // Same rule as a non-zero exit: nothing is treated as registered.
                _eventNames.Clear();
                var message = ex.Message;
                // A logon failure message is prefixed with the logon error text so it stands out
                // in the log.
                if (message.Contains("LogonUser error"))
                {
                    message = $"{R.ErrorLogon} {message}";
                }
                LogFormat(R.ErrorSharePointFailed_f, $"Trigger {Id}: Exception: {message}");
            }

        }

        private void LoadEvents()
        {
            // Cleared first so a second initialization does not add duplicate names.
            _eventNames.Clear();
            if (SharePointBinder.ItemAdded)
            {
                _eventNames.Add("ItemAdded");
            }

            if (SharePointBinder.ItemUpdated)
            {
                _eventNames.Add("ItemUpdated");
            }

            if (SharePointBinder.ItemDeleted)
            {
                _eventNames.Add("ItemDeleted");
            }

            if (SharePointBinder.ItemCheckedIn)
            {
                _eventNames.Add("ItemCheckedIn");
            }

            if (SharePointBinder.ItemCheckedOut)
            {
                _eventNames.Add("ItemCheckedOut");
            }

            if (SharePointBinder.ItemUncheckedOut)
            {
                _eventNames.Add("ItemUncheckedOut");
            }

            if (SharePointBinder.ItemFileMoved)
            {
                _eventNames.Add("ItemFileMoved");
            }

            if (SharePointBinder.ItemAttachmentAdded)
            {
                _eventNames.Add("ItemAttachmentAdded");
            }

            if (SharePointBinder.ItemAttachmentDeleted)
            {
                _eventNames.Add("ItemAttachmentDeleted");
            }

            if (SharePointBinder.FieldAdded)
            {
                _eventNames.Add("FieldAdded");
            }

            if (SharePointBinder.FieldUpdated)
            {
                _eventNames.Add("FieldUpdated");
            }

            if (SharePointBinder.FieldDeleted)
            {
                _eventNames.Add("FieldDeleted");
            }

            if (SharePointBinder.EmailReceived)
            {
                _eventNames.Add("EmailReceived");
            }

            if (SharePointBinder.WorkflowStarted)
            {
                _eventNames.Add("WorkflowStarted");
            }

            if (SharePointBinder.WorkflowPostponed)
            {
                _eventNames.Add("WorkflowPostponed");
            }

            if (SharePointBinder.WorkflowCompleted)
            {
                _eventNames.Add("WorkflowCompleted");
            }

            if (SharePointBinder.ListAdded)
            {
                _eventNames.Add("ListAdded");
            }

            if (SharePointBinder.ListDeleted)
            {
                _eventNames.Add("ListDeleted");
            }

            if (SharePointBinder.GroupAdded)
            {
                _eventNames.Add("GroupAdded");
            }

            if (SharePointBinder.GroupUpdated)
            {
                _eventNames.Add("GroupUpdated");
            }

            if (SharePointBinder.GroupDeleted)
            {
                _eventNames.Add("GroupDeleted");
            }

            if (SharePointBinder.GroupUserAdded)
            {
                _eventNames.Add("GroupUserAdded");
            }

            if (SharePointBinder.GroupUserDeleted)
            {
                _eventNames.Add("GroupUserDeleted");
            }

            if (SharePointBinder.RoleDefinitionAdded)
            {
                _eventNames.Add("RoleDefinitionAdded");
            }

            if (SharePointBinder.RoleDefinitionUpdated)
            {
                _eventNames.Add("RoleDefinitionUpdated");
            }

            if (SharePointBinder.RoleDefinitionDeleted)
            {
                _eventNames.Add("RoleDefinitionDeleted");
            }

            if (SharePointBinder.RoleAssignmentAdded)
            {
                _eventNames.Add("RoleAssignmentAdded");
            }

            if (SharePointBinder.RoleAssignmentDeleted)
            {
                _eventNames.Add("RoleAssignmentDeleted");
            }
        }

        #endregion

        #region Handle Trigger
        /// <summary>
        /// Events that fail any check are dropped without a log entry.
        /// </summary>
        internal void HandleTrigger(SharePointEventArgs e)
        {
            if (Verify(e))
                Fire(e);

        }

        private bool Verify(SharePointEventArgs e)
        {

            // Case-insensitive and ignoring trailing slashes, so a site URL ending in a slash
            // matches the same URL without one.
            if (!e.SiteURL.TrimEnd('/').Equals(SharePointBinder.SiteURL.Trim('/'), StringComparison.InvariantCultureIgnoreCase))
                return false;
            // The list title is compared only for list scope; site scope accepts events from any
            // list on the site.
            if (SharePointBinder.Scope == ScopeType.List)
            {
                if (!e.ListTitle.TrimEnd('/').Equals(SharePointBinder.List.TrimEnd('/'), StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }
            // An instance whose events were cleared after a failed registration rejects every
            // event here.
            if (!_eventNames.Contains(e.EventName))
                return false;
            return true;
        }

        private void Fire(SharePointEventArgs e)
        {
            // Every field is passed even when the event type leaves it unset, so actions always
            // see the same parameter names.
            var parameters = new FiringParameters
                {
                    {"Action", e.EventName},
                    {"Site", e.SiteURL},
                    {"List", e.ListTitle},
                    {"ItemId", e.ItemID},
                    {"ItemTitle", e.ItemTitle},
                    {"File", e.File},
                    {"AfterURL", e.AfterURL},
                    {"BeforeURL", e.BeforeURL},
                    {"WorkflowId",e.WorkflowId },
                    {"WorkflowName", e.WorkflowName },
                    {"WorkflowInstanceId", e.WorkflowInstanceId },
                    {"FieldName", e.FieldName },
                    {"FieldXml", e.FieldXml },
                    {"GroupId", e.GroupId },
                    {"GroupName", e.GroupName },
                    {"UserId", e.UserId },
                    {"UserName", e.UserName },
                    {"RoleDefinitionId", e.RoleDefinitionId },
                    {"RoleDefinitionName", e.RoleDefinitionName },
                    {"RoleDefinitionPermissions", e.RoleDefinitionPermissions }
                };

            FireTrigger(parameters);
        }
               

        #endregion
        #region Clean up resources
        private void ReleaseUnmanagedResources()
        {
            // Removal is attempted only in the same user modes, and with a non-blank user, under
            // which listeners could have been added.
            if (ShouldRemoveListeners() && InstanceList is SharePointInstanceChain spChain)
            {
                // Keeps only the events no other instance in the chain reports for itself, so a
                // shared listener stays registered while any instance still uses it.
                var eventsToRemove = Events.Where(x => !spChain.AnyInstancesContainEvent(x, this))
                                           .Distinct()
                                           .ToList();

                // Nothing is launched when every event is still in use or the list was cleared
                // after a failed registration.
                if (!eventsToRemove.Any())
                {
                    return;
                }

                try
                {
                    // Built the same way as in the add command so the delete names the same list.
                    string listTitle = string.IsNullOrWhiteSpace(SharePointBinder.List) ? string.Empty : $" -l \"{ SharePointBinder.List}\"";
                    var cmd = $"BelveNex.Triggers.SPEventClient.exe delete -n {Data} -i {Id} -s \"{SharePointBinder.SiteURL}\" -e {string.Join(" ", eventsToRemove)}{listTitle}";
                    // Runs as the same domain, user and password resolved during initialization.
                    var outCome = Win32.LaunchProcessAsUser(cmd, SharePointBinder.Domain, SharePointBinder.Username, SharePointBinder.Password);
                    if (outCome == 0)
                    {
                        if (SharePointBinder.Scope == ScopeType.Site)
                        {
                            LogFormat($"Removed event listeners from SharePoint site {SharePointBinder.SiteURL} : {string.Join(",", eventsToRemove)} : Trigger {Id}");
                        }
                        else
                        {
                            LogFormat($"Removed event listeners from SharePoint list {SharePointBinder.List} on site {SharePointBinder.SiteURL} : {string.Join(",", eventsToRemove)} : Trigger {Id}");
                        }
                    }
                    else
                    {
                        // A failed delete is only logged; disposal continues either way.
                        LogFormat(R.ErrorSharePointRemoveFailed_f, $"Trigger {Id}: Exit code {outCome}");
                    }
                }
                catch (Exception ex)
                {
                    var message = ex.Message;
                    if (message.Contains("LogonUser error"))
                    {
                        message = $"{R.ErrorLogon} {message}";
                    }
                    LogFormat(R.ErrorSharePointRemoveFailed_f, $"Trigger {Id}: Exception: {message}");
                }
            }
        }

        /// <summary>
        /// Mirrors the condition that guards the add command during initialization.
        /// </summary>
        private bool ShouldRemoveListeners()
        {
            return (SharePointBinder.UserMode == FileUserMode.OtherUser || SharePointBinder.UserMode == FileUserMode.Default) && !string.IsNullOrWhiteSpace(SharePointBinder.Username);
        }
        #endregion

        #region Dispose implementation
        protected virtual void Dispose(bool disposing)
        {
            // Listener removal launches the helper and reads the binder and the chain, so it runs
            // only from Dispose, never from the finalizer.
            if (disposing)
            {
                ReleaseUnmanagedResources();
                base.Dispose();
                Initialized -= SharePointInstance_Initialized;
                Evaluating -= SharePointInstance_Evaluating;
            }

        }
        /// <summary>
        /// Suppresses finalization because the disposing path has already done all the cleanup this
        /// class performs.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls Dispose(false), which does nothing, so an instance that is never disposed leaves
        /// its listeners registered.
        /// </summary>
        ~SharePointInstance()
        {
            Dispose(false);
        }
        #endregion
    }
}
