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
    [Guid("9015C2D1-5100-4131-AD12-E2187B185FB5")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [TriggerRuntime(typeof(DatabaseTrigger), RuntimeInstance = typeof(DatabaseInstance), Host = default(HostProcess))]
    public class DatabaseInstanceChain : TriggerInstanceChain
    {
    }
}
