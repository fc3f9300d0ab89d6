/*
 * Handles the item-added event for a list item by running the base handler and then pausing in a
 * debugger, but only if one is already attached.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;


namespace obrero.SharePoint2013.PDFUploadMetadataExtractor.EventReceiver1
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class EventReceiver1 : SPItemEventReceiver
    {
        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);

            // The IsAttached guard keeps Break from running when no debugger is present, so
            // without one the handler does nothing beyond the base call.
            if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
        }
    }
}
