/*
 * When a file whose name ends in .pdf is added to a hooked library, its Title document property is
 * read with iTextSharp. If that property is non-empty, it is copied into the item's Title field.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using iTextSharp.text.pdf;

namespace obrero.SharePoint2010.PDFUploadMetadataExtractor
{
    class ListItemEventReceiver : SPItemEventReceiver
    {
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            // Every exception is swallowed, including the one the Info dictionary indexer throws
            // when the PDF has no Title entry, so such files keep their Title unchanged.
            try
            {
                // get file
                SPFile file = properties.ListItem.File;

                // check for pdf
                if (file.Name.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    // get content as byte array
                    byte[] filebytes = file.OpenBinary();

                    // create pdf reader
                    PdfReader pdfreader = new PdfReader(filebytes);

                    // check for non-empty title
                    if (!string.IsNullOrEmpty(pdfreader.Info["Title"]))
                    {
                        // update the item's Title field
                        file.Item[SPBuiltInFieldId.Title] = pdfreader.Info["Title"];
                        // SystemUpdate saves the field without changing the item's Modified and
                        // Modified By values.
                        file.Item.SystemUpdate();
                    }
                }
            }
            catch
            {
                //file is missing
            }
        }
    }
}
