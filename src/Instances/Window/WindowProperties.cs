/*
 * Plain description of one window: handle, class, title and both style words.
 */
using System;

namespace BelveNex.Triggers.Stock.Runtime.Instances.Window
{
    public class WindowProperties
    {
        public IntPtr Handle { get; set; }
        public string Class { get; set; }
        public string Title { get; set; }
        public UInt32 Styles { get; set; }
        public UInt32 ExtendedStyles { get; set; }
    }
}
