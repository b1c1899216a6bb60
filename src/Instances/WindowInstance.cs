/*
 * Fires a trigger when windows reach one configured state: opened, closed, focused or not focused.
 * Initialized loads title, class and handle match rules. Enabled first applies the state to
 * windows already open, then subscribes only the monitor events that state needs, and Disabled
 * detaches them. Every path decides through DoesWindowQualify, which needs all rules to pass and,
 * if configured, an accessibility search that finds a bound object in the window. Evaluating
 * answers a polled check from the current window list. With OnlyWhenOpened, _TrackedWindow limits
 * firing to the first qualifying window until the monitor reports it invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BelveNex.Accessibility;
using BelveNex.Accessibility.Bindings;
using BelveNex.Triggers;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;
using BelveNex.Triggers.Stock.Runtime.Instances.Window;
using BelveNex.Utilities.WinApi;
using BelveNex.Utilities.WinApi.Enum;
using System.Threading;
using System.Windows.Forms;
using BelveNex.Triggers.Stock.Runtime.Translators;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
    public class WindowInstance : TriggerInstance
    {
        /// <summary>
        /// Null until Initialized runs. While it is null or empty, DoesWindowQualify rejects every
        /// window, so nothing fires.
        /// </summary>
        private WindowPropertyMatchRule[] _MatchRules;
        /// <summary>
        /// IntPtr.Zero means nothing is tracked. With OnlyWhenOpened, the first qualifying window
        /// is claimed here and only it fires. The event handlers clear it once the monitor reports
        /// the handle invalid.
        /// </summary>
        private IntPtr _TrackedWindow;

        /// <summary>
        /// Hooks the instance's own lifecycle events; Dispose removes the same four.
        /// </summary>
        public WindowInstance()
        {
            _MatchRules = null;

            Initialized += WindowInstance_Initialized;
            Evaluating += WindowInstance_Evaluating;
            Enabled += WindowInstance_Enabled;
            Disabled += WindowInstance_Disabled;
        }

        #region Monitor

        private WindowMonitor Monitor
        {
            // The monitor comes from the owning instance list, which must be a WindowInstanceChain
            // or this cast throws.
            get { return ((WindowInstanceChain) this.InstanceList).Monitor; }
        }

        #endregion Monitor

        #region Binder

        private WindowBinder WindowBinder
        {
            // The binder must be a WindowBinder, otherwise this cast throws.
            get { return (WindowBinder) this.Binder; }
        }

        #endregion

        #region Fire Trigger

        /// <summary>
        /// All firing paths end here. Action is the upper-cased name of the configured state, with
        /// the same keys Evaluating builds, so consumers see one shape whether the trigger fires or
        /// is evaluated.
        /// </summary>
        private void FireTrigger(string title, string className, IntPtr handle)
        {
            FiringParameters parameters = new FiringParameters();
            parameters.Add("Action", WindowBinder.WindowState.ToString().ToUpper());
            parameters.Add("WindowHandle", handle);
            parameters.Add("WindowClass", className);
            parameters.Add("WindowTitle", title);

            FireTrigger(parameters);
        }

        private void FireTrigger(WindowStateChangeArgs args)
        {
            FireTrigger(args.Title, args.Class, args.Handle);
        }

        private void FireTrigger(WindowProperties properties)
        {
            FireTrigger(properties.Title, properties.Class, properties.Handle);
        }

        #endregion Fire Trigger

        #region Filtering

        /// <summary>
        /// Every rule must pass, and a rule named anything other than Title, Class or Handle
        /// rejects the window. Handles are compared as the decimal text from IntPtr.ToString; for
        /// example, handle 0x1A2B matches a rule for "6699". Once the rules pass, the binder may
        /// also require contained objects.
        /// </summary>
        private bool DoesWindowQualify(string title, string className, IntPtr handle, bool delay)
        {
            // Make sure we have some rules
            if (_MatchRules == null || _MatchRules.Length < 1)
                // If not, we bail out
                return false;

            // Let's get matching!
            foreach (WindowPropertyMatchRule rule in _MatchRules)
            {
                if (rule.IsNamed(WindowPropertyMatchRule.Title))
                {
                    if (!rule.IsMatch(title))
                        return false;
                }
                else if (rule.IsNamed(WindowPropertyMatchRule.Class))
                {
                    if (!rule.IsMatch(className))
                        return false;
                }
                else if (rule.IsNamed(WindowPropertyMatchRule.Handle))
                {
                    if (!rule.IsMatch(handle.ToString()))
                        return false;
                }
                else
                    return false;
            }

            if (WindowBinder.MustContainObjects)
            {
                if (delay)
                {
                    // Only the created and focused handlers pass delay as true. The wait lasts
                    // TriggerDelay and sleeps 50 ms per pass while pumping messages, so a
                    // one-second delay takes about twenty passes. Disabling the instance during
                    // the wait rejects the window.
                    DateTime start = DateTime.Now;
                    while (DateTime.Now - start < WindowBinder.TriggerDelay)
                    {
                        if (!IsEnabled)
                            return false;
                        try
                        {
                            Application.DoEvents();
                        }
                        catch
                        {
                        }
                        Thread.Sleep(50);
                    }
                }

                // The engine is initialised before every lookup, and the window object is disposed
                // by the using block.
                Engine.Initialize();

                using (IWindow iwnd = Engine.FromWindowHandle(AccessibilityEngine.Win32 |
                                                              AccessibilityEngine.MicrosoftUIAutomation, handle))
                {
                    if (iwnd == null)
                        return false;

                    bool anyFiltering = false;
                    bool anyFound = false;

                    foreach (ObjectPropertySetBinding binding in WindowBinder.ObjectBindings)
                    {
                        // A binding with filtering off neither counts as filtering nor can satisfy
                        // the check.
                        if (!binding.IsFilteringEnabled)
                            continue;

                        anyFiltering = true;

                        IEnumerable<PropertyMatchRule> rules = binding.GetMatchRules();

                        try
                        {
                            // The node callback pumps pending messages for each visited node and
                            // always returns true. FirstOrDefault keeps only the first result.
                            var found = iwnd.Find(rules, node =>
                            {
                                try
                                {
                                    Application.DoEvents();
                                }
                                catch
                                {
                                }
                                return true;
                            }, false).FirstOrDefault();
                            if (found == null)
                                continue;
                            // The found node is only a presence check, so it is released right
                            // away. One found binding is enough.
                            found.Dispose();
                            anyFound = true;
                            break;
                        }
                        catch
                        {
                            // A failed search rejects the whole window rather than moving on to
                            // the next binding.
                            return false;
                        }
                    }

                    // Contained objects were required but no binding filters or none was found, so
                    // nothing proves the window contains them. The window is rejected.
                    if (!anyFiltering || !anyFound)
                        return false;
                }
            }

            return true;
        }

        private bool DoesWindowQualify(WindowStateChangeArgs args)
        {
            return DoesWindowQualify(args.Title, args.Class, args.Handle, false);
        }

        /// <summary>
        /// This is the only overload that passes delay through; the others always use false.
        /// </summary>
        private bool DoesWindowQualify(WindowStateChangeArgs args, bool delay)
        {
            return DoesWindowQualify(args.Title, args.Class, args.Handle, delay);
        }

        private bool DoesWindowQualify(WindowProperties properties)
        {
            return DoesWindowQualify(properties.Title, properties.Class, properties.Handle, false);
        }

        #endregion Filtering

        #region Handle Existing Windows

        /// <summary>
        /// Applies the configured state to windows present at enable time, unless
        /// IgnoreExistingCondition is set. FOCUSED fires for the focused window if it qualifies.
        /// NOT_FOCUSED fires only when the focused window does not qualify, once per qualifying
        /// open window. OPENED fires for each qualifying open window, or with OnlyWhenOpened only
        /// for the tracked one. CLOSED fires once, with null title and class and a zero handle,
        /// when no open window qualifies.
        /// </summary>
        private void HandleOpenWindows()
        {
            if (this.WindowBinder.IgnoreExistingCondition)
                return;
            if (WindowBinder.WindowState == Translators.WindowState.FOCUSED ||
                WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
            {
                WindowProperties wp = Monitor.GetFocusedWindow();
                bool qualifies = this.DoesWindowQualify(wp);
                if (WindowBinder.WindowState == Translators.WindowState.FOCUSED)
                {
                    if (qualifies)
                    {
                        FireTrigger(wp);
                    }
                }
                else if (WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
                {
                    if (!qualifies)
                    {
                        WindowProperties[] wnds = Monitor.GetOpenWindows();
                        foreach (WindowProperties prop in wnds)
                        {
                            if (DoesWindowQualify(prop))
                            {
                                FireTrigger(prop);
                            }
                        }
                    }
                }
            }
            else if (WindowBinder.WindowState == Translators.WindowState.OPENED)
            {
                WindowProperties[] wnds = Monitor.GetOpenWindows();
                foreach (WindowProperties prop in wnds)
                {
                    if (DoesWindowQualify(prop))
                    {
                        if (this.WindowBinder.OnlyWhenOpened)
                        {
                            // The first qualifying window is claimed when nothing is tracked. The
                            // loop stops after firing for the tracked window, so this branch fires
                            // at most once.
                            if (this._TrackedWindow == IntPtr.Zero)
                                this._TrackedWindow = prop.Handle;
                            if (this._TrackedWindow == prop.Handle)
                            {
                                FireTrigger(prop);
                                break;
                            }
                        }
                        else
                        {
                            FireTrigger(prop);
                        }
                    }
                }
            }
            else if (WindowBinder.WindowState == Translators.WindowState.CLOSED)
            {
                bool found = false;
                WindowProperties[] wnds = Monitor.GetOpenWindows();
                foreach (WindowProperties prop in wnds)
                {
                    if (DoesWindowQualify(prop))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    this.FireTrigger(null, null, IntPtr.Zero);
            }
        }

        #endregion Handle Existing Windows

        #region TriggerInstance Events

        /// <summary>
        /// Reloads the match rules from the binder's window binding and forgets any tracked window
        /// on each initialisation.
        /// </summary>
        private void WindowInstance_Initialized(object sender, InstanceInitializedEventArgs args)
        {
            _MatchRules = WindowBinder.WindowBinding.GetMatchRules();
            _TrackedWindow = IntPtr.Zero;
        }

        private void WindowInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
        {
            // Default answer. Each state branch upgrades it to True, with parameters for the
            // window it found.
            args.Status = EvaluationResult.FalseForever;

            if (WindowBinder.WindowState == Translators.WindowState.FOCUSED ||
                WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
            {
                WindowProperties wp = Monitor.GetFocusedWindow();
                bool qualifies = this.DoesWindowQualify(wp);
                if (WindowBinder.WindowState == Translators.WindowState.FOCUSED)
                {
                    if (qualifies)
                    {
                        args.Status = EvaluationResult.True;
                        args.Parameters = new EvaluationParameters
                        {
                            {"Action", WindowBinder.WindowState.ToString().ToUpper()},
                            {"WindowHandle", wp.Handle},
                            {"WindowClass", wp.Class},
                            {"WindowTitle", wp.Title}
                        };
                    }
                }
                else if (WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
                {
                    if (!qualifies)
                    {
                        WindowProperties[] wnds = Monitor.GetOpenWindows();
                        foreach (WindowProperties prop in wnds)
                        {
                            if (DoesWindowQualify(prop))
                            {
                                args.Status = EvaluationResult.True;
                                args.Parameters = new EvaluationParameters
                                {
                                    {"Action", WindowBinder.WindowState.ToString().ToUpper()},
                                    {"WindowHandle", prop.Handle},
                                    {"WindowClass", prop.Class},
                                    {"WindowTitle", prop.Title}
                                };
                                break;
                            }
                        }
                    }
                }
            }
            else if (WindowBinder.WindowState == Translators.WindowState.OPENED)
            {
                // Unlike HandleOpenWindows, this ignores OnlyWhenOpened and _TrackedWindow and
                // reports the first qualifying open window in list order.
                WindowProperties[] wnds = Monitor.GetOpenWindows();
                foreach (WindowProperties prop in wnds)
                {
                    if (DoesWindowQualify(prop))
                    {
                        args.Status = EvaluationResult.True;
                        args.Parameters = new EvaluationParameters
                        {
                            {"Action", WindowBinder.WindowState.ToString().ToUpper()},
                            {"WindowHandle", prop.Handle},
                            {"WindowClass", prop.Class},
                            {"WindowTitle", prop.Title}
                        };
                        break;
                    }
                }
            }
            else if (WindowBinder.WindowState == Translators.WindowState.CLOSED)
            {
                bool found = false;
                WindowProperties[] wnds = Monitor.GetOpenWindows();
                foreach (WindowProperties prop in wnds)
                {
                    if (DoesWindowQualify(prop))
                    {
                        found = true;
                        break;
                    }
                }
                // No qualifying window is open, so the result names no window: handle 0 and null
                // class and title.
                if (!found)
                {
                    args.Status = EvaluationResult.True;
                    args.Parameters = new EvaluationParameters
                    {
                        {"Action", WindowBinder.WindowState.ToString().ToUpper()},
                        {"WindowHandle", 0},
                        {"WindowClass", null},
                        {"WindowTitle", null}
                    };
                }
            }
        }

        private void WindowInstance_Disabled(object sender, InstanceDisabledEventArgs args)
        {
            // All four handlers are removed, whichever subset Enabled added.
            Monitor.WindowFocused -= Monitor_WindowFocused;
            Monitor.WindowDestroyed -= Monitor_WindowDestroyed;
            Monitor.WindowCreated -= Monitor_WindowCreated;
            Monitor.WindowChanged -= Monitor_WindowChanged;
        }

        private void WindowInstance_Enabled(object sender, InstanceEnabledEventArgs args)
        {
            // Existing windows are handled before any monitor handler is attached. An exception
            // there is swallowed, so the subscriptions below still happen.
            try
            {
                HandleOpenWindows();
            }
            catch
            {
            }

            // Each state subscribes only what it needs: OPENED watches creation and changes,
            // CLOSED watches destruction, and the focus states watch focus moves and changes.
            if (WindowBinder.WindowState == Translators.WindowState.OPENED)
            {
                Monitor.WindowCreated += Monitor_WindowCreated;
                Monitor.WindowChanged += Monitor_WindowChanged;
            }
            else if (WindowBinder.WindowState == Translators.WindowState.CLOSED)
            {
                Monitor.WindowDestroyed += Monitor_WindowDestroyed;
            }
            else if (WindowBinder.WindowState == Translators.WindowState.FOCUSED ||
                     WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
            {
                Monitor.WindowFocused += Monitor_WindowFocused;
                Monitor.WindowChanged += Monitor_WindowChanged;
            }
        }

        #region Window Events

        private void Monitor_WindowChanged(object sender, WindowStateChangeArgs args)
        {
            // A stale tracked window is dropped first, so a new qualifying window can be claimed
            // in the same call. The other handlers begin the same way.
            if (this.WindowBinder.OnlyWhenOpened && this._TrackedWindow != IntPtr.Zero)
            {
                if (!Monitor.IsValid(this._TrackedWindow))
                    this._TrackedWindow = IntPtr.Zero;
            }

            try
            {
                // A change can make an existing window qualify, for example through a new title.
                // OPENED then fires for it under the same tracking rule as creation, but without
                // the delay.
                if (WindowBinder.WindowState == Translators.WindowState.OPENED)
                {
                    if (DoesWindowQualify(args))
                    {
                        if (this.WindowBinder.OnlyWhenOpened)
                        {
                            if (this._TrackedWindow == IntPtr.Zero)
                                this._TrackedWindow = args.Handle;
                            if (this._TrackedWindow == args.Handle)
                                FireTrigger(args);
                        }
                        else
                        {
                            FireTrigger(args);
                        }
                    }
                }
                else if (WindowBinder.WindowState == Translators.WindowState.FOCUSED)
                {
                    WindowProperties focused = Monitor.GetFocusedWindow();
                    // The focus states fire only when the changed window's focus status matches
                    // the state: the focused window for FOCUSED, any other window for NOT_FOCUSED.
                    if (args.Handle == focused.Handle)
                    {
                        if (DoesWindowQualify(args))
                        {
                            FireTrigger(args);
                        }
                    }
                }
                else if (WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
                {
                    WindowProperties focused = Monitor.GetFocusedWindow();
                    if (args.Handle != focused.Handle)
                    {
                        if (DoesWindowQualify(args))
                        {
                            FireTrigger(args);
                        }
                    }
                }
            }
            catch {}
        }

        private void Monitor_WindowCreated(object sender, WindowStateChangeArgs args)
        {
            if (this.WindowBinder.OnlyWhenOpened && this._TrackedWindow != IntPtr.Zero)
            {
                if (!Monitor.IsValid(this._TrackedWindow))
                    this._TrackedWindow = IntPtr.Zero;
            }

            try
            {
                if (WindowBinder.WindowState == Translators.WindowState.OPENED)
                {
                    // New windows are checked with the delay, so their contained objects are
                    // searched only after TriggerDelay has passed.
                    if (DoesWindowQualify(args, true))
                    {
                        if (this.WindowBinder.OnlyWhenOpened)
                        {
                            if (this._TrackedWindow == IntPtr.Zero)
                                this._TrackedWindow = args.Handle;
                            if (this._TrackedWindow == args.Handle)
                                FireTrigger(args);
                        }
                        else
                        {
                            FireTrigger(args);
                        }
                    }
                }
            }
            catch {}
        }

        private void Monitor_WindowDestroyed(object sender, WindowStateChangeArgs args)
        {
            if (this.WindowBinder.OnlyWhenClosed && this._TrackedWindow != IntPtr.Zero)
            {
                if (!Monitor.IsValid(this._TrackedWindow))
                    this._TrackedWindow = IntPtr.Zero;
            }

            try
            {
                if (WindowBinder.WindowState == Translators.WindowState.CLOSED)
                {
                    if (DoesWindowQualify(args))
                    {
                        bool found = false;
                        // With OnlyWhenClosed, firing waits for the last qualifying window.
                        // Closing one of two matching windows finds the other still open and does
                        // not fire; closing the remaining one does. Without the flag, every
                        // qualifying destroyed window fires.
                        if (this.WindowBinder.OnlyWhenClosed)
                        {
                            WindowProperties[] wnds = Monitor.GetOpenWindows();
                            foreach (WindowProperties prop in wnds)
                            {
                                if (DoesWindowQualify(prop))
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }

                        if (!found)
                            FireTrigger(args);
                    }
                }
            }
            catch {}
        }

        private void Monitor_WindowFocused(object sender, WindowFocusChangeArgs args)
        {
            if (this.WindowBinder.OnlyWhenOpened && this._TrackedWindow != IntPtr.Zero)
            {
                if (!Monitor.IsValid(this._TrackedWindow))
                    this._TrackedWindow = IntPtr.Zero;
            }

            try
            {
                if (WindowBinder.WindowState == Translators.WindowState.FOCUSED)
                {
                    // FOCUSED waits for TriggerDelay before the contained-object check.
                    if (DoesWindowQualify(args, true))
                    {
                        FireTrigger(args);

                        // With HoldFocus, if the window still exists but another window is focused
                        // by now, FocusWindow brings it back.
                        if (this.WindowBinder.HoldFocus)
                        {
                            if (Monitor.IsValid(args.Handle))
                            {
                                WindowProperties focused = Monitor.GetFocusedWindow();

                                if (args.Handle != focused.Handle)
                                {
                                    FocusWindow(args.Handle);
                                }
                            }
                        }
                    }
                }
                else if (WindowBinder.WindowState == Translators.WindowState.NOT_FOCUSED)
                {
                    // Fires for the window that lost focus, only when it qualifies and the newly
                    // focused one does not. Moving focus between two qualifying windows therefore
                    // does not fire.
                    WindowProperties previous = Monitor.GetWindowProperties(args.PreviouslyFocused);
                    if (DoesWindowQualify(previous) && !DoesWindowQualify(args))
                    {
                        FireTrigger(previous);
                    }
                }
            }
            catch {}
        }

        #endregion Window Events

        #endregion TriggerInstance Events

        #region Static Methods

        /// <summary>
        /// For an MDI child, restores the minimised top window, restores and activates the child
        /// through WM_MDIRESTORE and WM_MDIACTIVATE sent to its parent, then brings the top window
        /// to the foreground. Other windows are restored if minimised and brought forward directly.
        /// Returns the SetForegroundWindow result.
        /// </summary>
        public static bool FocusWindow(IntPtr hwnd)
        {
            if (IsMdiChild(hwnd))
            {
                // hwnd is an mdi child window.

                IntPtr parent = Windows.GetParent(hwnd);
                // When neither the parent nor its ancestors carry the MDI-child style, this yields
                // the root window if it is enabled or contains the parent.
                IntPtr topHwnd = GetTopVisibleWindow(parent);

                if (Windows.IsIconic(topHwnd))
                    Windows.ShowWindow(topHwnd, SW.RESTORE);

                if (Windows.IsIconic(hwnd))
                    Windows.SendMessage(parent, WM.MDIRESTORE, hwnd, IntPtr.Zero);

                Windows.SendMessage(parent, WM.MDIACTIVATE, hwnd, IntPtr.Zero);
                return Windows.SetForegroundWindow(topHwnd);
            }
            else
            {
                if (Windows.IsIconic(hwnd))
                    Windows.ShowWindow(hwnd, SW.RESTORE);

                return Windows.SetForegroundWindow(hwnd);
            }
        }

        public static bool IsMdiChild(IntPtr hwnd)
        {
            // A zero handle is never an MDI child; otherwise the MDI-child extended style decides.
            // cbSize must be set before GetWindowInfo fills the structure, and if the call fails
            // the zeroed style reads as not a child.
            if (hwnd == IntPtr.Zero)
                return false;

            WINDOWINFO info = new WINDOWINFO();
            info.cbSize = (uint) Marshal.SizeOf(info);
            Windows.GetWindowInfo(hwnd, ref info);

            // This is an mdi child window
            return (info.dwExStyle & (uint) WS_EX.MDICHILD) != 0;
        }

        /// <summary>
        /// Returns hwnd itself when it or any ancestor on the GetParent chain has the MDI-child
        /// style. Otherwise it returns the root ancestor when that root is enabled or contains
        /// hwnd, and hwnd in every other case.
        /// </summary>
        public static IntPtr GetTopVisibleWindow(IntPtr hwnd)
        {
            WINDOWINFO info = new WINDOWINFO();
            info.cbSize = (uint) Marshal.SizeOf(info);
            Windows.GetWindowInfo(hwnd, ref info);

            if ((info.dwExStyle & (uint) WS_EX.MDICHILD) != 0)
                // This window itself is an mdi child window, just
                // return it.
                return hwnd;

            IntPtr parentWindow = hwnd;
            while ((parentWindow = Windows.GetParent(parentWindow)) != IntPtr.Zero)
            {
                // cbSize is reset before each reuse of the same structure.
                info.cbSize = (uint) Marshal.SizeOf(info);
                Windows.GetWindowInfo(parentWindow, ref info);

                if ((info.dwExStyle & (uint) WS_EX.MDICHILD) != 0)
                    // One of the parent windows is an mdi child so this
                    // window is an mdi child also.
                    return hwnd;
            }

            parentWindow = Windows.GetAncestor(hwnd, GA.ROOT);
            if (Windows.IsWindowEnabled(parentWindow) || Windows.IsChild(parentWindow, hwnd))
                // The root window is enabled so it must be
                // a top level window.
                return parentWindow;
            else
                // return the original window, we don't know what else to do.
                return hwnd;
        }

        public static IntPtr GetMdiClientFromTopWindow(IntPtr hwnd)
        {
            // Looks for a child window of class MDIClient directly under hwnd, and returns
            // IntPtr.Zero when there is none.
            return Windows.FindWindowEx(hwnd, IntPtr.Zero, "MDIClient", null);
        }

        #endregion Static Methods

        #region IDisposable Implementation

        /// <summary>
        /// Runs base disposal first, then detaches the lifecycle handlers the constructor attached.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            Initialized -= WindowInstance_Initialized;
            Enabled -= WindowInstance_Enabled;
            Disabled -= WindowInstance_Disabled;
            Evaluating -= WindowInstance_Evaluating;
        }

        #endregion IDisposable Implementation
    }
}
