/*
 * Pairs StartupTrigger with StartupInstance through attributes alone, hosted as
 * HostProcess.BelveNexEnterprise, with no poll interval set and nothing added to
 * TriggerInstanceChain.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("459FD735-1A3A-4787-B14F-70102213085A")]
    [TriggerRuntime(typeof(StartupTrigger), RuntimeInstance = typeof(StartupInstance), Host = HostProcess.BelveNexEnterprise)]
    public class StartupInstanceChain : TriggerInstanceChain
    {
    }
}
