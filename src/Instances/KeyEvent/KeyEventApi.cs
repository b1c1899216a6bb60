using System;
using System.Runtime.InteropServices;

namespace BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent
{
    /// <summary>
    /// The kernel32 calls of the KeyEvent trigger.
    /// </summary>
    internal static class KeyEventApi
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenMutex(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
