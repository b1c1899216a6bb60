using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent
{
    /// <summary>
    /// The keys typed anywhere on the desktop, from a low-level keyboard hook. The first handler added
    /// installs the hook on a thread of its own that runs a message loop; the last one removed takes it off.
    /// </summary>
    public static class HookManager
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int WM_QUIT = 0x12;
        private const int VK_SHIFT = 0x10;
        private const int VK_CONTROL = 0x11;
        private const int VK_MENU = 0x12;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll")]
        private static extern bool PostThreadMessageW(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);
        [DllImport("user32.dll")]
        private static extern bool GetKeyboardState(byte[] lpKeyState);
        [DllImport("user32.dll")]
        private static extern int ToAscii(uint uVirtKey, uint uScanCode, byte[] lpKeyState, out ushort lpChar, uint uFlags);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private static readonly object _Lock = new object();
        private static readonly LowLevelKeyboardProc _HookProc = KeyboardHookProc;
        private static KeyEventHandler _KeyDown;
        private static KeyPressEventHandler _KeyPress;
        private static Thread _HookThread;
        private static uint _HookThreadId;
        private static IntPtr _Hook;

        /// <summary>A key pressed, with the modifier keys held down.</summary>
        public static event KeyEventHandler KeyDown
        {
            add { lock (_Lock) { EnsureHook(); _KeyDown += value; } }
            remove { lock (_Lock) { _KeyDown -= value; ReleaseHook(); } }
        }

        /// <summary>The character a key pressed gives.</summary>
        public static event KeyPressEventHandler KeyPress
        {
            add { lock (_Lock) { EnsureHook(); _KeyPress += value; } }
            remove { lock (_Lock) { _KeyPress -= value; ReleaseHook(); } }
        }

        private static void EnsureHook()
        {
            if (_HookThread != null) return;
            int error = 0;
            using (ManualResetEvent installed = new ManualResetEvent(false))
            {
                Thread thread = new Thread(() =>
                {
                    _HookThreadId = GetCurrentThreadId();
                    IntPtr hook = SetWindowsHookExW(WH_KEYBOARD_LL, _HookProc, Marshal.GetHINSTANCE(typeof(HookManager).Module), 0);
                    error = Marshal.GetLastWin32Error();
                    _Hook = hook;
                    installed.Set();
                    if (hook == IntPtr.Zero) return;
                    MSG msg;
                    while (GetMessageW(out msg, IntPtr.Zero, 0, 0) > 0) { }
                    UnhookWindowsHookEx(hook);
                }) { IsBackground = true, Name = "Keyboard hook" };
                thread.Start();
                installed.WaitOne();
                if (_Hook == IntPtr.Zero) throw new Win32Exception(error);
                _HookThread = thread;
            }
        }

        private static void ReleaseHook()
        {
            if (_HookThread == null || _KeyDown != null || _KeyPress != null) return;
            PostThreadMessageW(_HookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _HookThread.Join();
            _HookThread = null;
            _Hook = IntPtr.Zero;
        }

        private static IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            int message = wParam.ToInt32();
            if (nCode >= 0 && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN))
            {
                KBDLLHOOKSTRUCT key = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                Keys keyData = (Keys)key.vkCode
                    | (GetKeyState(VK_SHIFT) < 0 ? Keys.Shift : Keys.None)
                    | (GetKeyState(VK_CONTROL) < 0 ? Keys.Control : Keys.None)
                    | (GetKeyState(VK_MENU) < 0 ? Keys.Alt : Keys.None);
                _KeyDown?.Invoke(null, new KeyEventArgs(keyData));

                byte[] state = new byte[256];
                GetKeyboardState(state);
                if (_KeyPress != null && ToAscii(key.vkCode, key.scanCode, state, out ushort character, 0) == 1)
                    _KeyPress(null, new KeyPressEventArgs((char)character));
            }
            return CallNextHookEx(_Hook, nCode, wParam, lParam);
        }
    }
}
