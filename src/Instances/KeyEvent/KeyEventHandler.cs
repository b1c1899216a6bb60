/*
 * Declares key-event delegate signatures over Windows Forms arguments and a down/up kind.
 */
using System.Windows.Forms;

namespace BelveNex.Triggers.Stock.Runtime.Instances.KeyEvent
{
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public delegate void KeyPressEventHandler(object sender, KeyPressEventArgs e);

    public enum KeyEventType
    {
        KeyDown,
        KeyUp,
    }
}
