// Stand-in for the maker's SharePoint event listener library (BelveNex.Triggers.SPEventListener):
// the WCF contract through which a farm's event receiver hands an event to the listener, and the
// listener's address.
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BelveNex.Triggers.SPEventListener
{
    [ServiceContract]
    public interface IEventService
    {
        [OperationContract]
        void SendNotification(EventProperties properties);
    }

    /// <summary>One SharePoint event: where it happened, its name, and the fields of what it touched.</summary>
    [DataContract]
    public class EventProperties
    {
        [DataMember] public string SiteURL { get; set; }
        [DataMember] public string ListTitle { get; set; }
        [DataMember] public string EventName { get; set; }
        [DataMember] public string ItemID { get; set; }
        [DataMember] public string ItemTitle { get; set; }
        [DataMember] public string EventData { get; set; }
        [DataMember] public string File { get; set; }
        [DataMember] public string AfterURL { get; set; }
        [DataMember] public string BeforeURL { get; set; }
        [DataMember] public string WorkflowId { get; set; }
        [DataMember] public string WorkflowName { get; set; }
        [DataMember] public string WorkflowInstanceId { get; set; }
        [DataMember] public string FieldName { get; set; }
        [DataMember] public string FieldXml { get; set; }
        [DataMember] public string GroupId { get; set; }
        [DataMember] public string GroupName { get; set; }
        [DataMember] public string UserId { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string RoleDefinitionId { get; set; }
        [DataMember] public string RoleDefinitionName { get; set; }
        [DataMember] public string RoleDefinitionPermissions { get; set; }
    }

    public static class SPEventService
    {
        /// <summary>The listener's net.tcp address on this machine, for a port and a suite's name.</summary>
        public static string CreateAddress(int port, string data) => "net.tcp://localhost:" + port + "/SPEventService/" + data;
    }
}
