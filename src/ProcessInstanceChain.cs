/*
 * Keeps one shared process snapshot for the process instances. Before each 250 ms poll it is
 * refreshed by the enumerator that matches the OS version, chosen in the constructor. Instances
 * read the snapshot through Processes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime.Instances.Process;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("B1EBFCA1-BFAB-486C-A75B-7EE85D644B0A")]
    [TriggerRuntime(typeof(ProcessTrigger), RuntimeInstance = typeof(ProcessInstance), PollIntervalMs = 250, Host = HostProcess.UserProcess)]
    public class ProcessInstanceChain : TriggerInstanceChain
    {
        private List<ProcessInfo> _Processes;

        public ProcessInstanceChain()
        {
            // Major version 6 or above, as in 6.1 or 10, selects the Vista enumerator; 5.1 selects
            // the XP one.
            if (System.Environment.OSVersion.Version.Major >= 6)
                PreparePoll += ProcessInstanceList_PreparePollVista;
            else
                PreparePoll += ProcessInstanceList_PreparePollXP;

            _Processes = new List<ProcessInfo>();
        }

        private void ProcessInstanceList_PreparePollVista(object sender, PreparePollEventArgs args)
        {
            // With no instances the enumeration is skipped, and the list keeps its last contents.
            if (HasInstances)
                ProcessInfo.PopulateProcessesVista(_Processes);
        }

        private void ProcessInstanceList_PreparePollXP(object sender, PreparePollEventArgs args)
        {
            if (HasInstances)
                ProcessInfo.PopulateProcessesXP(_Processes);
        }

        public IEnumerable<ProcessInfo> Processes
        {
            get { return _Processes; }
        }

        public override void Dispose()
        {
            base.Dispose();

            // The same version test as in the constructor picks the handler that was subscribed,
            // so the right one is removed.
            if (System.Environment.OSVersion.Version.Major >= 6)
                PreparePoll -= ProcessInstanceList_PreparePollVista;
            else
                PreparePoll -= ProcessInstanceList_PreparePollXP;
        }
    }


}
