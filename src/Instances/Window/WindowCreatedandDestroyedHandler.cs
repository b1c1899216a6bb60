/*
 * Declares callback signatures for window change, creation, destruction and focus events; focus
 * uses its own argument type.
 */
namespace BelveNex.Triggers.Stock.Runtime.Instances.Window
{
    public delegate void WindowChangedHandler(object sender, WindowStateChangeArgs args);

    public delegate void WindowCreatedHandler(object sender, WindowStateChangeArgs args);

    public delegate void WindowDestroyedHandler(object sender, WindowStateChangeArgs args);

    public delegate void WindowFocusedHandler(object sender, WindowFocusChangeArgs args);
}
