/*
 * Resolves the listener port by reading the task service configuration XML at the path InfoManager
 * supplies and deserializing it into a preferences object. If locating, reading or parsing fails,
 * it falls back to a fixed default chosen by InfoManager.IsBPA.
 */
using System;
using System.IO;
using BelveNex.Utilities.v11;

namespace BelveNex.Triggers.Stock.Runtime.Helpers
{
    public class SharePointHelper : ISharePointHelper
    {
        public int GetListenerPort()
        {
            try
            {
                // Get the app data path to TaskService
                string appDataConfigPath = InfoManager.GetTaskServiceConfigFilePathAndName();

                // Get the config from the filepath
                BelveNex.Constructs.v11.TaskServicePreferencesConstruct config = new BelveNex.Constructs.v11.TaskServicePreferencesConstruct();
                string configXml = File.ReadAllText(appDataConfigPath);

                config.DeserializeFromXmlToThis(configXml);
                return config.SharePointListenerPort;
            }
            catch (Exception)
            {
                // Any exception from the path lookup, file read or deserialization is swallowed
                // here, so callers get a default port instead of an error and cannot tell that the
                // configuration was unusable.
                return GetDefaultListenerPort();
            }
        }

        public int GetDefaultListenerPort ()
        {
            // Returns 9706 when IsBPA is true and 9705 otherwise, without looking at the
            // configuration file.
            if (InfoManager.IsBPA)
            {
                return 9706;
            }
            else
                return 9705;
        }
    }
}
