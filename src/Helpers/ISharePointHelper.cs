/*
 * Contract for getting the listener port, read from configuration or defaulted.
 */
namespace BelveNex.Triggers.Stock.Runtime.Helpers
{
    public interface ISharePointHelper
    {
        int GetListenerPort();
        int GetDefaultListenerPort();
    }
}
