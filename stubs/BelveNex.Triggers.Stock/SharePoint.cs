// Stand-in for the maker's stock trigger definitions library: the SharePoint trigger type, its
// binder (the settings the product's editor writes) and its enum. Plain data, no logic.
namespace BelveNex.Triggers.Stock
{
    public class SharePointTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    /// <summary>Events of the whole site, or of the binder's list only.</summary>
    public enum ScopeType { Site, List }

    public class SharePointBinder : TriggerBinder
    {
        public string SiteURL { get; set; }
        public string List { get; set; }
        public ScopeType Scope { get; set; }
        /// <summary>Runtime registers nothing; Default (the agent's account) and OtherUser register as that account.</summary>
        public FileUserMode UserMode { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        // The events watched, each a SharePoint event receiver's name.
        public bool ItemAdded { get; set; }
        public bool ItemUpdated { get; set; }
        public bool ItemDeleted { get; set; }
        public bool ItemCheckedIn { get; set; }
        public bool ItemCheckedOut { get; set; }
        public bool ItemUncheckedOut { get; set; }
        public bool ItemFileMoved { get; set; }
        public bool ItemAttachmentAdded { get; set; }
        public bool ItemAttachmentDeleted { get; set; }
        public bool FieldAdded { get; set; }
        public bool FieldUpdated { get; set; }
        public bool FieldDeleted { get; set; }
        public bool EmailReceived { get; set; }
        public bool WorkflowStarted { get; set; }
        public bool WorkflowPostponed { get; set; }
        public bool WorkflowCompleted { get; set; }
        public bool ListAdded { get; set; }
        public bool ListDeleted { get; set; }
        public bool GroupAdded { get; set; }
        public bool GroupUpdated { get; set; }
        public bool GroupDeleted { get; set; }
        public bool GroupUserAdded { get; set; }
        public bool GroupUserDeleted { get; set; }
        public bool RoleDefinitionAdded { get; set; }
        public bool RoleDefinitionUpdated { get; set; }
        public bool RoleDefinitionDeleted { get; set; }
        public bool RoleAssignmentAdded { get; set; }
        public bool RoleAssignmentDeleted { get; set; }
    }
}
