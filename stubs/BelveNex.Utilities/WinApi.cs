// Stand-in for the maker's utility library's Windows API wrappers (BelveNex.Utilities.WinApi and
// .Enum): the user32 functions, constants and structure that the Window trigger calls, imported
// from user32 as the library does (under Mono, the Windows API stand-in in stubs/win32 answers).
using System;
using System.Runtime.InteropServices;
using System.Text;
using BelveNex.Utilities.WinApi.Enum;

namespace BelveNex.Utilities.WinApi.Enum
{
    public enum SW { HIDE = 0, SHOWNORMAL = 1, MINIMIZE = 6, RESTORE = 9 }
    public enum WM : uint { MDIRESTORE = 0x0223, MDIACTIVATE = 0x0222 }
    [Flags]
    public enum WS_EX : uint { TOOLWINDOW = 0x80, MDICHILD = 0x40 }
    public enum GA : uint { PARENT = 1, ROOT = 2, ROOTOWNER = 3 }
}

namespace BelveNex.Utilities.WinApi
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWINFO
    {
        public uint cbSize;
        public RECT rcWindow, rcClient;
        public uint dwStyle, dwExStyle, dwWindowStatus, cxWindowBorders, cyWindowBorders;
        public ushort atomWindowType, wCreatorVersion;
    }

    public static class Windows
    {
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, GA flags);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, SW nCmdShow);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] public static extern IntPtr SendMessage(IntPtr hWnd, WM msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool GetWindowInfo(IntPtr hWnd, ref WINDOWINFO info);
        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string className, string windowName);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);
    }
}
