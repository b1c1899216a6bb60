/*
 * Window state event data plus the handle that previously had focus.
 */
using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Window
{
    public class WindowFocusChangeArgs : WindowStateChangeArgs
    {
        public IntPtr PreviouslyFocused { get; set; }

    }
}
