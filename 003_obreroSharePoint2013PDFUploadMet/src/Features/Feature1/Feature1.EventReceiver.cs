using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Collections.Generic;

namespace obrero.SharePoint2013.PDFUploadMetadataExtractor.Features.Feature1
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

	[Guid("0926eef8-1847-4ba1-a2a0-ec0a14a6298a")]

    public class Feature1EventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            //check if the feature was activated on a web
            SPWeb web = properties.Feature.Parent as SPWeb;
            // Only activation on a web does anything; any other parent leaves every list
            // unchanged.
            if (web != null)
            {
                // IDs are gathered first and each list is fetched again by ID, so the loop over
                // web.Lists ends before any list is changed and updated.
                List<Guid> ids = new List<Guid>();
                //get list id's for all document libraries in web
                foreach (SPList list in web.Lists)
                {
                    //check if base type == document library and list is not hidden
                    if (list.BaseType == SPBaseType.DocumentLibrary && !list.Hidden)
                        ids.Add(list.ID);
                }

                //add event receivers for all specified lists 
                foreach (Guid id in ids)
                {
                    // No check for an existing definition is made, so activating twice without
                    // deactivating registers the ItemAdded receiver twice on each library.
                    ListEventReceiver.AddListItemEventReceiver(web.Lists[id], SPEventReceiverType.ItemAdded);
                }
            }
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            //check if the feature is deactivating on a web
            SPWeb web = properties.Feature.Parent as SPWeb;
            if (web != null)
            {
                //get list id's for all document libraries in web
                List<Guid> ids = new List<Guid>();
                // Hidden libraries are included here, unlike on activation; RemoveList leaves a
                // library with no matching receiver unchanged.
                foreach (SPList list in web.Lists)
                {
                    //check if base type == document library
                    if (list.BaseType == SPBaseType.DocumentLibrary)
                        ids.Add(list.ID);
                }
                //remove event receivers from specified lists
                foreach (Guid id in ids)
                {
                    ListEventReceiver.RemoveList(web.Lists[id]);
                }
            }
        }
    }
}
