/*
 * Listens for SharePoint events over a WCF net.tcp endpoint while the chain is enabled and passes
 * each event to every SharePoint instance. Enabled closes any earlier host and builds the address
 * from the helper's listener port and the suite name in Data. It then opens a new ServiceHost
 * around one shared EventService, which Disabled closes. Through AnyInstancesContainEvent an
 * instance can ask whether another instance already watches the same event, site and list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime.Instances.SharePoint;
using BelveNex.Triggers.Stock.Runtime.Helpers;
using BelveNex.Triggers.SPEventListener;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("B3CFEBF8-CB0D-4543-AE48-0F5055F111C9")]
    [TriggerRuntime(typeof(SharePointTrigger), RuntimeInstance = typeof(SharePointInstance), Host = HostProcess.UserProcess)]
    public class SharePointInstanceChain : TriggerInstanceChain
    {
        /// <summary>
        /// Null until the first successful Enabled, and again after a failed one.
        /// </summary>
        private ServiceHost _wcfHost;
        private readonly Instances.SharePoint.EventService _eventService;
        private readonly ISharePointHelper _sharePointHelper;

        /// <summary>
        /// "AM" for the BelveNex suite and "AME" for any other; it also forms the name part of the
        /// endpoint address.
        /// </summary>
        public string Data { get; private set; }

        public SharePointInstanceChain()
        {
            _sharePointHelper = new SharePointHelper();

            _eventService = new Instances.SharePoint.EventService();
            _eventService.RaiseSharePointEvent += _EventService_RaiseSharePointEvent;

            Initialized += SharePointInstanceChain_Initialized;
            Enabled += SharePointInstanceChain_Enabled;
            Disabled += SharePointInstanceChain_Disabled;
        }

        /// <summary>
        /// True only when some other instance, with a different Id, has this event name, a site URL
        /// equal when letter case is ignored, and the same List; a null or empty name gives false.
        /// Example: two instances watching ItemAdded on the same list, whose URLs differ only in
        /// capitals, match.
        /// </summary>
        internal bool AnyInstancesContainEvent(string eventName, SharePointInstance currentTrigger)
        {
            if (String.IsNullOrEmpty(eventName)) { return false; }
            return AnyInstance(x => 
                currentTrigger.Id != x.Id &&
                x is SharePointInstance && 
                ((SharePointInstance)x).Events.Any(e => e == eventName) &&
                currentTrigger.SiteURL.ToLower() == ((SharePointInstance)x).SiteURL.ToLower() &&
                currentTrigger.List == ((SharePointInstance)x).List, false);
        }

        /// <summary>
        /// Every instance gets the same event args; the cast requires the chain to hold only
        /// SharePointInstance objects.
        /// </summary>
        private void _EventService_RaiseSharePointEvent(object sender, Instances.SharePoint.SharePointEventArgs e)
        {
            ForEachInstance(instance =>
            {
                var sharePointInstance = (SharePointInstance)instance;
                sharePointInstance.HandleTrigger(e);
            });
        }

        private void SharePointInstanceChain_Initialized(object sender, InstanceListInitializedEventArgs args)
        {
            // The instances register under this name when they are initialized, which the host
            // may do before it enables the chain.
            this.Data = ((TriggerLibrary)this.RuntimeLibrary).Suite == HostSuite.BelveNex ? "AM" : "AME";
        }

        private void SharePointInstanceChain_Enabled(object sender, InstanceListEnabledEventArgs args)
        {
            try
            {
                // Closing first keeps a second Enabled from leaving an older host open beside the
                // new one.
                _wcfHost?.Close();

                this.Data = ((TriggerLibrary)this.RuntimeLibrary).Suite == HostSuite.BelveNex ? "AM" : "AME";

                int port = _sharePointHelper.GetListenerPort();
                string endPoint = SPEventService.CreateAddress(port, this.Data);
                
                _wcfHost = new ServiceHost(_eventService);
                // No transport security is used, and host names in incoming addresses must match
                // exactly.
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { HostNameComparisonMode = HostNameComparisonMode.Exact };

                _wcfHost.AddServiceEndpoint(typeof(IEventService), binding, endPoint);
                _wcfHost.Open();
                if (Callback != null)
                {
                    Callback.WriteToLogEvent(string.Empty, "SharePoint Event Listener Enabled : " + endPoint, LogLevel.StatusOnly);
                }
            }
            catch (Exception ex)
            {
                // A host that failed to open is faulted and cannot be closed later.
                _wcfHost?.Abort();
                _wcfHost = null;
                // Only the message is carried into the new exception.
                throw new TriggerInitializationException(ex.Message);
            }
        }

        private void SharePointInstanceChain_Disabled(object sender, InstanceListDisabledEventArgs args)
        {
            try
            {
                // The reference is kept after closing; the next Enabled closes it again before
                // replacing it.
                _wcfHost?.Close();

                if (Callback != null)
                {
                    Callback.WriteToLogEvent(string.Empty, "SharePoint Event Listener Disabled", LogLevel.StatusOnly);
                }
            }
            catch (Exception ex)
            {
                throw new TriggerInitializationException(ex.Message);
            }
        }
    }
}
