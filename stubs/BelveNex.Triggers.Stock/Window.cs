// Stand-in for the maker's stock trigger definitions library: the Window trigger type, its binder
// (the settings the product's editor writes) and its state enum, with the members that the runtime
// reads. Plain data.
using System;
using System.Collections.Generic;
using BelveNex.Accessibility.Bindings;

namespace BelveNex.Triggers.Stock
{
    public class WindowTrigger { }
}

namespace BelveNex.Triggers.Stock.Runtime.Translators
{
    public enum WindowState { OPENED, CLOSED, FOCUSED, NOT_FOCUSED }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public class WindowBinder : TriggerBinder
    {
        public Runtime.Translators.WindowState WindowState { get; set; }
        /// <summary>The Title, Class and Handle rules a window must match.</summary>
        public WindowPropertySetBinding WindowBinding { get; set; } = new WindowPropertySetBinding();
        /// <summary>OPENED: only the first matching window fires, until it is gone.</summary>
        public bool OnlyWhenOpened { get; set; }
        /// <summary>CLOSED: fires only when no matching window is left open.</summary>
        public bool OnlyWhenClosed { get; set; }
        /// <summary>FOCUSED: gives the focus back to the window when it loses it.</summary>
        public bool HoldFocus { get; set; }
        /// <summary>With MustContainObjects, how long a new window has to build its objects.</summary>
        public TimeSpan TriggerDelay { get; set; }
        public bool MustContainObjects { get; set; }
        public List<ObjectPropertySetBinding> ObjectBindings { get; set; } = new List<ObjectPropertySetBinding>();
    }
}
