namespace BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap
{
    /// <summary>
    /// Builds one MibBrowser on first use and hands it out afterwards.
    /// </summary>
    public class MibBrowserSingleton
    {

        static MibBrowser _Instance;

        MibBrowserSingleton()
        {

        }

        public static MibBrowser Instance
        {
            get
            {
                // No lock here, so two threads arriving at the same time may each build a
                // MibBrowser.
                if (_Instance == null)
                {
                    _Instance = new MibBrowser();
                }
                return _Instance;
            }
        }
    }
}
