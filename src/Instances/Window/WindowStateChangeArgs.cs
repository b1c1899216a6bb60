/*
 * Event data for a window state change, carrying handle, class, title and style words.
 */
using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Window
{
    public class WindowStateChangeArgs : EventArgs
    {
        public IntPtr Handle { get; set; }
        public string Class { get; set; }
        public string Title { get; set; }
        public UInt32 Styles { get; set; }
        public UInt32 ExtendedStyles { get; set; }
    }
}
