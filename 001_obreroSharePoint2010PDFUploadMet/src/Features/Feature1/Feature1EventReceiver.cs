/*
 * When the feature is activated on a site, every visible document library in it gets a synchronous
 * ItemAdded receiver through ListEventReceiver.AddListItemEventReceiver. On deactivation,
 * receivers of that class are removed from every document library, hidden ones included. Both
 * handlers act only when the feature's parent is an SPWeb and do nothing otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Collections.Generic;

namespace obrero.SharePoint2010.PDFUploadMetadataExtractor.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("34362cf3-66d3-4561-8424-c6c1ada7d852")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWeb web = properties.Feature.Parent as SPWeb;
            if (web != null)
            {
                // The IDs are gathered first so that the libraries are changed only after the
                // enumeration of web.Lists has finished. Each library is then fetched again by its
                // ID.
                List<Guid> listids = new List<Guid>();
                foreach (SPList list in web.Lists)
                    if (list.BaseType == SPBaseType.DocumentLibrary && !list.Hidden)
                        listids.Add(list.ID);

                foreach (Guid g in listids)
                    ListEventReceiver.AddListItemEventReceiver(web.Lists[g], SPEventReceiverType.ItemAdded);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb web = properties.Feature.Parent as SPWeb;
            if (web != null)
            {
                // Unlike activation, hidden libraries are not skipped here, so any receiver of
                // that class on a hidden library is removed too.
                List<Guid> listids = new List<Guid>();
                foreach (SPList list in web.Lists)
                    if (list.BaseType == SPBaseType.DocumentLibrary)
                        listids.Add(list.ID);

                foreach (Guid g in listids)
                    ListEventReceiver.RemoveList(web.Lists[g]);
            }
        }
    }
}
