/*
 * Keeps two service snapshots, the current one and the one from the previous poll, so service
 * instances can compare them. The constructor takes the first snapshot. Each PreparePoll then
 * shifts current into previous before refreshing current.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime.Instances.Service;


namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("B835A48C-E11D-44FD-B6EE-30CB7BBE0016")]
    [TriggerRuntime(typeof(ServiceTrigger), RuntimeInstance = typeof(ServiceInstance), PollIntervalMs = 250, Host = HostProcess.UserProcess)]
    public class ServiceInstanceChain : TriggerInstanceChain
    {
        private List<ServiceInfo> _Services;
        private List<ServiceInfo> _PreviousServices;

        public ServiceInstanceChain()
        {
            _Services = new List<ServiceInfo>();
            _PreviousServices = new List<ServiceInfo>();
            // The first poll compares against this snapshot, not an empty list, so services that
            // were already there do not look new.
            ServiceInfo.PopulateServices(_Services, true);

            PreparePoll += ServiceInstanceList_PreparePoll;
        }

        private void ServiceInstanceList_PreparePoll(object sender, PreparePollEventArgs args)
        {
            // Previous must be filled before the refresh, because _Services is repopulated in
            // place; AddRange copies the element references into a separate list.
            _PreviousServices.Clear();
            _PreviousServices.AddRange(_Services);
            ServiceInfo.PopulateServices(_Services, true);
        }

        /// <summary>
        /// Both properties return the live lists, which change at the next PreparePoll.
        /// </summary>
        public IEnumerable<ServiceInfo> Services
        {
            get { return _Services; }
        }

        public IEnumerable<ServiceInfo> PreviousServices
        {
            get { return _PreviousServices; }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Unsubscribing stops any further refresh of both lists.
            PreparePoll -= ServiceInstanceList_PreparePoll;
        }
    }

}
