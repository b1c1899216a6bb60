/*
 * Start takes a snapshot of the visible top-level windows that are not tool windows, keyed by
 * handle, and records the foreground window, then starts a background thread. That thread runs
 * Compare every 100 ms until Dispose sets the stop event. Compare builds a new snapshot and
 * compares it with the stored one to raise the destroyed, created and changed events. It then
 * swaps in the new snapshot and raises a focus event if the foreground handle moved. All events
 * run on the monitor thread, not the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Window
{
    /// <summary>
    /// Watches the visible top-level windows (tool windows left out) on a thread of its own, and
    /// raises an event for each window that appears, goes, changes title, class or style, and for
    /// each change of the foreground window. A destroyed window's args carry its last title and
    /// class.
    /// </summary>
    public class WindowMonitor : IDisposable
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// GetOpenWindows drops any window with this extended style bit set, so tool windows never
        /// appear in a snapshot and never raise events.
        /// </summary>
        private const uint WS_EX_TOOLWINDOW = 0x80;
        private const int PollIntervalMs = 100;

        public event WindowCreatedHandler WindowCreated;
        public event WindowDestroyedHandler WindowDestroyed;
        public event WindowChangedHandler WindowChanged;
        public event WindowFocusedHandler WindowFocused;

        private readonly ManualResetEvent _Stopping = new ManualResetEvent(false);
        private Thread _Thread;
        /// <summary>
        /// The last snapshot. Start sets it before the thread exists, and after that only Compare
        /// replaces it, always as a whole new dictionary.
        /// </summary>
        private Dictionary<IntPtr, WindowProperties> _Windows;
        private IntPtr _Focused;

        public void Start()
        {
            _Windows = GetOpenWindows().ToDictionary(w => w.Handle);
            _Focused = GetForegroundWindow();
            _Thread = new Thread(Monitor_Run) { IsBackground = true, Name = "WindowMonitor" };
            _Thread.Start();
        }

        private void Monitor_Run()
        {
            // WaitOne returns true once _Stopping is set, which ends the loop. Otherwise it times
            // out after 100 ms and another comparison runs.
            while (!_Stopping.WaitOne(PollIntervalMs))
            {
                // Any exception from Compare, including one thrown by an event handler, is
                // swallowed so polling goes on. If the throw comes before the snapshot is swapped,
                // the same changes are raised again on the next pass.
                try
                {
                    Compare();
                }
                catch
                {
                }
            }
        }

        private void Compare()
        {
            Dictionary<IntPtr, WindowProperties> now = GetOpenWindows().ToDictionary(w => w.Handle);
            IntPtr focused = GetForegroundWindow();

            // A destroyed window can no longer be read, so its event is built from the entry in
            // the old snapshot.
            foreach (WindowProperties old in _Windows.Values.Where(w => !now.ContainsKey(w.Handle)))
                WindowDestroyed?.Invoke(this, ToArgs(old, new WindowStateChangeArgs()));
            foreach (WindowProperties w in now.Values)
            {
                WindowProperties old;
                if (!_Windows.TryGetValue(w.Handle, out old))
                    WindowCreated?.Invoke(this, ToArgs(w, new WindowStateChangeArgs()));
                else if (old.Title != w.Title || old.Class != w.Class || old.Styles != w.Styles || old.ExtendedStyles != w.ExtendedStyles)
                    WindowChanged?.Invoke(this, ToArgs(w, new WindowStateChangeArgs()));
            }
            _Windows = now;

            if (focused != _Focused)
            {
                // The new foreground window is read directly, so it may be a tool window or a
                // window outside the snapshot. A zero handle gives an empty title and class.
                WindowFocusChangeArgs args = ToArgs(GetWindowProperties(focused), new WindowFocusChangeArgs());
                args.PreviouslyFocused = _Focused;
                _Focused = focused;
                WindowFocused?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns the same object it was given, so a WindowFocusChangeArgs comes back typed and
        /// can still take PreviouslyFocused.
        /// </summary>
        private static T ToArgs<T>(WindowProperties w, T args) where T : WindowStateChangeArgs
        {
            args.Handle = w.Handle;
            args.Title = w.Title;
            args.Class = w.Class;
            args.Styles = w.Styles;
            args.ExtendedStyles = w.ExtendedStyles;
            return args;
        }

        /// <summary>The foreground window; a window with a zero handle when none has the focus.</summary>
        public WindowProperties GetFocusedWindow()
        {
            return GetWindowProperties(GetForegroundWindow());
        }

        public WindowProperties[] GetOpenWindows()
        {
            List<IntPtr> handles = new List<IntPtr>();
            // The callback returns true to keep the enumeration going over every top-level window.
            // Filtering is done afterwards on the collected handles.
            EnumWindows((hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);
            // A window gone while its properties were read is left out, as its properties are empty.
            return handles.Where(IsWindowVisible).Select(GetWindowProperties)
                .Where(w => (w.ExtendedStyles & WS_EX_TOOLWINDOW) == 0 && IsWindow(w.Handle)).ToArray();
        }

        public bool IsValid(IntPtr handle)
        {
            return IsWindow(handle);
        }

        public WindowProperties GetWindowProperties(IntPtr handle)
        {
            // Titles longer than 1024 characters and class names longer than 256 come back cut to
            // fit these buffers.
            StringBuilder title = new StringBuilder(1024), className = new StringBuilder(256);
            GetWindowTextW(handle, title, title.Capacity);
            GetClassNameW(handle, className, className.Capacity);
            return new WindowProperties
            {
                Handle = handle,
                Title = title.ToString(),
                Class = className.ToString(),
                Styles = (uint) GetWindowLongW(handle, GWL_STYLE),
                ExtendedStyles = (uint) GetWindowLongW(handle, GWL_EXSTYLE)
            };
        }

        public void Dispose()
        {
            _Stopping.Set();
            // Join is skipped when Dispose runs on the monitor thread itself, for example from an
            // event handler, because the thread would wait on itself forever. Without a Start
            // call, only the event is set.
            if (_Thread != null && _Thread != Thread.CurrentThread)
                _Thread.Join();
        }
    }
}
