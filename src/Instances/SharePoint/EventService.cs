/*
 * Receives SharePoint event notifications through the IEventService contract and passes each one
 * on as a .NET event. SendNotification copies the incoming EventProperties into a new
 * SharePointEventArgs and raises RaiseSharePointEvent through FireSharePointEvent and
 * OnRaiseSharePointEvent.
 */
using System;
using System.ServiceModel;
using BelveNex.Triggers.SPEventListener;

namespace BelveNex.Triggers.Stock.Runtime.Instances.SharePoint
{
    /// <summary>
    /// With a single service instance, every incoming call reaches this same object, so handlers
    /// attached to RaiseSharePointEvent receive all notifications.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class EventService : IEventService
    {
        /// <summary>
        /// Event called when SharePoint Event is raised
        /// </summary>
        public event EventHandler<SharePointEventArgs> RaiseSharePointEvent;

        public void FireSharePointEvent(SharePointEventArgs eventArgs)
        {
            OnRaiseSharePointEvent(eventArgs);
        }

        /// <summary>
        /// Event called when SharePoint Event is raised
        /// </summary>
        protected virtual void OnRaiseSharePointEvent(SharePointEventArgs e)
        {
            // The handler list is copied to a local first, so a handler removed between the null
            // check and the call cannot make the call fail.
            EventHandler<SharePointEventArgs> handler = RaiseSharePointEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Sends a SharePoint Event to all instances
        /// </summary>
        /// <param name="properties">Properties of Event</param>
        public void SendNotification(EventProperties properties)
        {
            // Each field is copied one to one, except that EventData is stored as Data.
            SharePointEventArgs args = new SharePointEventArgs();
            args.SiteURL = properties.SiteURL;
            args.ListTitle = properties.ListTitle;
            args.EventName = properties.EventName;
            args.ItemID = properties.ItemID;
            args.ItemTitle = properties.ItemTitle;
            args.Data = properties.EventData;
            args.File = properties.File;
            args.AfterURL = properties.AfterURL;
            args.BeforeURL = properties.BeforeURL;
            args.WorkflowId = properties.WorkflowId;
            args.WorkflowName = properties.WorkflowName;
            args.WorkflowInstanceId = properties.WorkflowInstanceId;
            args.FieldName = properties.FieldName;
            args.FieldXml = properties.FieldXml;
            args.GroupId = properties.GroupId;
            args.GroupName = properties.GroupName;
            args.UserId = properties.UserId;
            args.UserName = properties.UserName;
            args.RoleDefinitionId = properties.RoleDefinitionId;
            args.RoleDefinitionName = properties.RoleDefinitionName;
            args.RoleDefinitionPermissions = properties.RoleDefinitionPermissions;
            // Send the Event to all instances
            FireSharePointEvent(args);
        }
    }
}
