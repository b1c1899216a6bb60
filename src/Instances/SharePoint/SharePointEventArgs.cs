using System;
using System.Collections.Generic;
using System.Linq;

namespace BelveNex.Triggers.Stock.Runtime.Instances.SharePoint
{
    /// <summary>
    /// Arguments of the SharePoint Event
    /// </summary>
    public class SharePointEventArgs : EventArgs
    {
        /// <summary>
        /// Site URL of Event
        /// </summary>
        public string SiteURL { get; set; }
        /// <summary>
        /// List Title whose event has been triggered
        /// </summary>
        public string ListTitle { get; set; }
        /// <summary>
        /// Event that has been triggered
        /// </summary>
        public string EventName { get; set; }
        /// <summary>
        /// List Item ID
        /// </summary>
        public string ItemID { get; set; }
        /// <summary>
        /// List Item Title
        /// </summary>
        public string ItemTitle { get; set; }
        /// <summary>
        /// Data from the event
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// Worklow ID
        /// </summary>
        public string WorkflowId { get; set; }
        /// <summary>
        /// Worklow Name
        /// </summary>
        public string WorkflowName { get; set; }
        /// <summary>
        /// Worklow Instance
        /// </summary>
        public string WorkflowInstanceId { get; set; }
        /// <summary>
        /// File name
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// After url
        /// </summary>
        public string AfterURL { get; set; }
        /// <summary>
        /// Before url
        /// </summary>
        public string BeforeURL { get; set; }
        /// <summary>
        /// Field Name
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// Field XML
        /// </summary>
        public string FieldXml { get; set; }
        /// <summary>
        /// Group ID
        /// </summary>
        public string GroupId { get; set; }
        /// <summary>
        /// Group Name
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// User ID
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// User Name
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Role Definition ID
        /// </summary>
        public string RoleDefinitionId { get; set; }
        /// <summary>
        /// Role Definition Name
        /// </summary>
        public string RoleDefinitionName { get; set; }
        /// <summary>
        /// Role Definition Permissions
        /// </summary>
        public string RoleDefinitionPermissions { get; set; }
    }
}
