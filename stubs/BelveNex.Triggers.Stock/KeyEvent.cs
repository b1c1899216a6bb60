// Stand-in for the maker's stock trigger definitions library: the KeyEvent trigger type and its
// binder (the settings the product's editor writes), with the members that the runtime reads. Plain data.
using System.Windows.Forms;

namespace BelveNex.Triggers.Stock
{
    public class KeyEventTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public class KeyEventBinder : TriggerBinder
    {
        /// <summary>The key with its modifiers ("K, Control, Alt") that fires when it goes down.</summary>
        public Keys Key { get; set; }
        /// <summary>The character that fires when a key gives it; when set, Key is not watched.</summary>
        public char Character { get; set; }
    }
}
