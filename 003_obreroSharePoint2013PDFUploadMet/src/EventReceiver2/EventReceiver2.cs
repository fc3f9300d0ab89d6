/*
 * Handles the event raised while a list is being added by running the base handler, then pausing
 * in a debugger only when one is attached.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace obrero.SharePoint2013.PDFUploadMetadataExtractor.EventReceiver2
{
    /// <summary>
    /// List Event Receiver
    /// </summary>
    public class EventReceiver2 : SPListEventReceiver
    {
        /// <summary>
        /// A list is being added.
        /// </summary>
        public override void ListAdding(SPListEventProperties properties)
        {
            base.ListAdding(properties);
            // Nothing here changes or cancels the list being added, and with no debugger attached
            // the Break call is skipped.
            if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
        } 
    }
}
