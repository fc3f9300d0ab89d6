using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;


namespace obrero.SharePoint2013.PDFUploadMetadataExtractor
{
    /// <summary>
    /// List Events
    /// </summary>
    public class ListEventReceiver : SPListEventReceiver
    {
        #region Public Static Methods
        /// <summary>
        /// Adds list item event receiver
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="erType">Type of event receiver</param>
        public static void AddListItemEventReceiver(SPList list, SPEventReceiverType erType)
        {               
#if DEBUG
            System.Diagnostics.Debugger.Launch();
#endif

            // Add a list item event receiver using current assembly. We are going to remove it during feature deactivation.
            SPEventReceiverDefinition eventReceiver = list.EventReceivers.Add();

            //Strong name (full assembly name) of the referenced assembly 
            eventReceiver.Assembly = typeof(ListItemEventReceiver).Assembly.FullName;
            eventReceiver.Class = typeof(ListItemEventReceiver).FullName;
            eventReceiver.Type = erType;
            eventReceiver.SequenceNumber = 1000;
            eventReceiver.Synchronization = SPEventReceiverSynchronization.Synchronous;
            eventReceiver.HostType = SPEventHostType.List;
            eventReceiver.HostId = list.ID;
            eventReceiver.Update();
            list.Update();
        }


        /// <summary>
        /// Removes the list event receiver from specified list
        /// </summary>
        /// <param name="list">The list.</param>
        public static void RemoveList(SPList list)
        {
            string fullName = typeof(ListItemEventReceiver).FullName.ToLower();

            var defs = new System.Collections.Generic.List<SPEventReceiverDefinition>();

            foreach (SPEventReceiverDefinition def in list.EventReceivers)
            {
                if (def.Class.ToLower() == fullName) defs.Add(def);
            }

            var removed = false;

            foreach (var def in defs)
            {
                def.Delete();

                removed = true;
            }

            if (removed) list.Update();
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// A list was added.
        /// </summary>
        /// <param name="properties"></param>
        public override void ListAdded(SPListEventProperties properties)
        {

            base.ListAdded(properties);

            //check if list type is DocumentLibrary
            if (properties.List.BaseType == SPBaseType.DocumentLibrary)
            {
                AddListItemEventReceiver(properties.List, SPEventReceiverType.ItemAdded);
            }
        } 
        #endregion
    } 
}
