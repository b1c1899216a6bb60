/*
 * Runs one WindowMonitor for the window instances, created and started on each Initialized and
 * exposed through Monitor.
 */
using System;
using System.Runtime.InteropServices;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime.Instances.Window;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A7BDF734-ABB1-4944-8DD9-0F3C31A407A5")]
    [TriggerRuntime(typeof(WindowTrigger), RuntimeInstance = typeof(WindowInstance), Host = HostProcess.BelveNexEnterprise)]
    public class WindowInstanceChain : TriggerInstanceChain
    {
        private WindowMonitor _Monitor;

        public WindowInstanceChain()
        {
            _Monitor = null;
            Initialized += WindowInstanceList_Initialized;
        }

        private void WindowInstanceList_Initialized(object sender, InstanceListInitializedEventArgs args)
        {
            // A second Initialized disposes the running monitor first, so at most one is active.
            if (_Monitor != null)
            {
                _Monitor.Dispose();
                _Monitor = null;
            }

            _Monitor = new WindowMonitor();
            _Monitor.Start();
        }

        /// <summary>
        /// Null until the first Initialized.
        /// </summary>
        public WindowMonitor Monitor { get { return _Monitor; } }

        public override void Dispose()
        {
            base.Dispose();
            // Unsubscribing before the monitor is disposed means no later Initialized can start a
            // new one.
            Initialized -= WindowInstanceList_Initialized;

            // The field is not reset after disposing, so Monitor still returns the disposed
            // object.
            if (_Monitor != null)
                _Monitor.Dispose();
        }
    }
}
