/*
 * Registers and unregisters ListItemEventReceiver on lists. AddListItemEventReceiver creates a
 * definition that points SharePoint at that class by assembly and type name, and RemoveList
 * deletes every definition naming that class. ListAdded uses AddListItemEventReceiver so that each
 * new document library gets the same ItemAdded receiver when it is created.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace obrero.SharePoint2010.PDFUploadMetadataExtractor
{
    public class ListEventReceiver : SPListEventReceiver
    {
        public static void AddListItemEventReceiver(SPList list, SPEventReceiverType erType)
        {
            SPEventReceiverDefinition evCreate = list.EventReceivers.Add();
            evCreate.Assembly = typeof(ListItemEventReceiver).Assembly.FullName;
            evCreate.Class = typeof(ListItemEventReceiver).FullName;
            evCreate.Type = erType;
            // Ordering among receivers on the same list and event.
            evCreate.SequenceNumber = 1000;
            // Synchronous, so the handler runs within the add operation before it returns.
            evCreate.Synchronization = SPEventReceiverSynchronization.Synchronous;
            evCreate.HostType = SPEventHostType.List;
            evCreate.HostId = list.ID;
            evCreate.Update();
            list.Update();
        }

        public static void RemoveList(SPList list)
        {
            string className = typeof(ListItemEventReceiver).FullName.ToLower();
            // Matches are collected before any are deleted, because deleting inside the first loop
            // would change list.EventReceivers while it is being enumerated. The class name
            // comparison ignores case.
            List<SPEventReceiverDefinition> todelete = new List<SPEventReceiverDefinition>();

            // select all receivers with my class
            foreach (SPEventReceiverDefinition def in list.EventReceivers)
                if (def.Class.ToLower() == className)
                    todelete.Add(def);

            // delete selected receivers
            foreach (SPEventReceiverDefinition def in todelete)
                def.Delete();

            list.Update();
        }

        public override void ListAdded(SPListEventProperties properties)
        {
            base.ListAdded(properties);

            // only to document libraries
            if (properties.List.BaseType == SPBaseType.DocumentLibrary)
                AddListItemEventReceiver(properties.List, SPEventReceiverType.ItemAdded);
        }
    }
}
