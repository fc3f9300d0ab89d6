using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Web;
using System.IO;


using iTextSharp.text.pdf;

namespace obrero.SharePoint2013.PDFUploadMetadataExtractor
{
    /// <summary>
    /// List Item Events
    /// </summary>
    class ListItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
#if DEBUG
            System.Diagnostics.Debugger.Launch();
#endif

            try
            {
                SPFile addedFile = properties.ListItem.File;


                if (addedFile.Name.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    byte[] bytes = addedFile.OpenBinary();
                    PdfReader pdfRdr = new PdfReader(bytes);

                    if (!string.IsNullOrEmpty(pdfRdr.Info["Title"]))
                    {
                        addedFile.Item[SPBuiltInFieldId.Title] = pdfRdr.Info["Title"];
                        addedFile.Item.SystemUpdate();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
