/*
 * Pairs EventLogTrigger with EventLogInstance for the trigger runtime through attributes alone,
 * hosted as HostProcess.UserProcess; the class body adds nothing to TriggerInstanceChain.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("1EA6A567-EA84-49ED-8975-A9B514A247BF")]
    [TriggerRuntime(typeof(EventLogTrigger), RuntimeInstance = typeof(EventLogInstance), Host = HostProcess.UserProcess)]
    public class EventLogInstanceChain : TriggerInstanceChain
    {
    }
}
