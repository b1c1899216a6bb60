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
    [Guid("E113B4D3-B216-4910-811A-7CB77B0C1912")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [TriggerRuntime(typeof(FileTrigger), RuntimeInstance = typeof(FileInstance), PollIntervalMs = 3000, Host = default(HostProcess))]
    public class FileInstanceChain : TriggerInstanceChain
    {
        /// <summary>
        /// Created per chain so that file checks run on threads that act as the trigger's
        /// configured user.
        /// </summary>
        public ImpersonationManager ImpersonationManager = null;

        #region Constructors

        public FileInstanceChain()
        {
            // Start must run before use; the manager's maps are only created there.
            ImpersonationManager = new ImpersonationManager();
            ImpersonationManager.Start();
        }
        #endregion Constructors

        /// <summary>
        /// Stops the manager's threads too, which would otherwise keep the process alive.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ImpersonationManager.Stop();
        }
    }
}
