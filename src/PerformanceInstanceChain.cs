using System;
using System.Runtime.InteropServices;

using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime;

namespace BelveNex.Triggers.Stock.Runtime
{
    /// <summary>
    /// Trigger Runtime
    /// </summary>
    [Guid("5B2657B5-894E-466C-AF94-32B476B5C157")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [TriggerRuntime(typeof(PerformanceTrigger), RuntimeInstance = typeof(PerformanceInstance),  PollIntervalMs = 250, Host = default(HostProcess))]
    public class PerformanceInstanceChain : TriggerInstanceChain
    {
    }
}
