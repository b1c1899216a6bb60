/*
 * Pairs IdleTrigger with IdleInstance through attributes alone, with a 250 ms poll interval and
 * HostProcess.BelveNexEnterprise as host; nothing is added to TriggerInstanceChain.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("88A1CFDB-3A92-4ACE-ACE8-F2EFEBADF503")]
    [TriggerRuntime(typeof(IdleTrigger), RuntimeInstance = typeof(IdleInstance), PollIntervalMs = 250, Host = HostProcess.BelveNexEnterprise)]
    public class IdleInstanceChain : TriggerInstanceChain
    {
    }
}
