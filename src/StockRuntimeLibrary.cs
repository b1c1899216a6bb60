/*
 * Exposes the inherited trigger runtime library to COM under a fixed class GUID. It adds no
 * members, so all behaviour comes from TriggerRuntimeLibrary.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;

namespace BelveNex.Triggers.Stock.Runtime
{
    // AutoDual gives COM clients both late-bound IDispatch and early-bound access to the class,
    // and the Guid keeps the class identifier constant.
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("5DAF940E-798A-4D89-B5C8-C6F5299812B9")]
#pragma warning disable CA1816 // Dispose methods should call SuppressFinalize
    public class StockRuntimeLibrary : TriggerRuntimeLibrary
#pragma warning restore CA1816 // Dispose methods should call SuppressFinalize
    {
    }
}
