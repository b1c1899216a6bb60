/*
 * Routes global key events to every key event instance while the chain is enabled. Enabled
 * subscribes to HookManager's KeyDown and KeyPress and Disabled unsubscribes. Each handler hands
 * the event to all instances unless the named send-keys mutex can be opened.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Runtime.Instances;
using BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent;

namespace BelveNex.Triggers.Stock.Runtime
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("321DEBFF-46B2-46C9-912A-EEBDC54315C7")]
    [TriggerRuntime(typeof(KeyEventTrigger), RuntimeInstance = typeof(KeyEventInstance), Host = HostProcess.BelveNexEnterprise)]
    public class KeyEventInstanceChain : TriggerInstanceChain
    {
        /// <summary>
        /// Serializes the paired subscribe and unsubscribe steps, so an enable and a disable on
        /// different threads cannot interleave them.
        /// </summary>
        private readonly object _hookLock = new object();

        public KeyEventInstanceChain()
        {
            Enabled += KeyEventInstanceList_TriggerEnabled;
            Disabled += KeyEventInstanceList_TriggerDisabled;
        }

        private void KeyEventInstanceList_TriggerEnabled(object sender, InstanceListEnabledEventArgs args)
        {
            AttachKeyHooks();
        }

        private void KeyEventInstanceList_TriggerDisabled(object sender, InstanceListDisabledEventArgs args)
        {
            RemoveKeyHooks();
        }

        /// <summary>
        /// Each call adds one more subscription, so Enabled and Disabled have to alternate; two
        /// Enabled calls in a row would deliver every key twice to each instance.
        /// </summary>
        private void AttachKeyHooks()
        {
            lock (_hookLock)
            {
                HookManager.KeyDown += HookManager_KeyDown;
                HookManager.KeyPress += HookManager_KeyPress;
            }
        }

        private void RemoveKeyHooks()
        {
            lock (_hookLock)
            {
                HookManager.KeyDown -= HookManager_KeyDown;
                HookManager.KeyPress -= HookManager_KeyPress;
            }
        }

        private void HookManager_KeyPress(object sender, KeyPressEventArgs args)
        {
            //This is a kluge to allow us to prevent echo when using the SendKeys action on Windows 10
            IntPtr MutexHandle = KeyEventApi.OpenMutex(0x00100000u, true, "AM5_SendKeyMutex");
            // A non-zero handle only signals that the named mutex could be opened; it is closed at
            // once, and the key press reaches no instance.
            if (MutexHandle != IntPtr.Zero)
            { KeyEventApi.CloseHandle(MutexHandle); return; }

            ForEachInstance(instance =>
            {
                var KeyEventInstance = (KeyEventInstance)instance;
                KeyEventInstance.HandleKeyPress(args);
            });
        }

        private void HookManager_KeyDown(object sender, KeyEventArgs args)
        {
            //This is a kluge to allow us to prevent echo when using the SendKeys action on Windows 10
            IntPtr MutexHandle = KeyEventApi.OpenMutex(0x00100000u, true, "AM5_SendKeyMutex");
            if (MutexHandle != IntPtr.Zero)
            { KeyEventApi.CloseHandle(MutexHandle); return; }

            // Every instance is cast to KeyEventInstance, so the chain must hold only that type.
            ForEachInstance(instance =>
            {
                var KeyEventInstance = (KeyEventInstance)instance;
                KeyEventInstance.HandleKeyDown(args);
            });
        }
    }
}
