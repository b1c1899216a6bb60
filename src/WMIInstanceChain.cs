/*
 * Pairs WMITrigger with WMIInstance through attributes alone, with a 250 ms poll interval and
 * HostProcess.UserProcess as host; the class adds nothing to TriggerInstanceChain.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A9867C10-1173-488D-91FC-2871B76785F4")]
    [TriggerRuntime(typeof(WMITrigger), RuntimeInstance = typeof(WMIInstance), PollIntervalMs = 250, Host = HostProcess.UserProcess)]
    public class WMIInstanceChain : TriggerInstanceChain
    {
    }
}
