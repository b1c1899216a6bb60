// Stand-in for the maker's constructs library (BelveNex.Constructs.v11): the task service's
// preferences, with the one setting that the runtime reads. The file is the construct in XML:
//   <TaskServicePreferencesConstruct><SharePointListenerPort>9800</SharePointListenerPort></TaskServicePreferencesConstruct>
using System.IO;
using System.Xml.Serialization;

namespace BelveNex.Constructs.v11
{
    public class TaskServicePreferencesConstruct
    {
        /// <summary>The TCP port of the SharePoint event listener.</summary>
        public int SharePointListenerPort { get; set; }

        public void DeserializeFromXmlToThis(string xml)
        {
            var read = (TaskServicePreferencesConstruct)new XmlSerializer(GetType()).Deserialize(new StringReader(xml));
            SharePointListenerPort = read.SharePointListenerPort;
        }
    }
}
