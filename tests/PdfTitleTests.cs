/*
 * Checks the PDF title feature for both product versions, each test on a web made for it with the
 * feature activated first. Pdf builds a one-page PDF in memory with iTextSharp, optionally giving
 * it a document title. Upload adds a file to a library's root folder and returns the new item's
 * Title. HasPdfReceiver looks for an ItemAdded receiver whose class name ends with the shown
 * suffix, which matches either version's receiver.
 */
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.SharePoint;
using Xunit;

// Jobs 1 to 9: the feature of 001 (2010) and 003 (2013) on a web made as FarmHost makes it.
public class PdfTitleTests
{
    private static byte[] Pdf(string title)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            Document doc = new Document();
            PdfWriter.GetInstance(doc, ms);
            doc.Open();
            // With null, the PDF carries no title in its document info.
            if (title != null) doc.AddTitle(title);
            doc.Add(new Paragraph("body"));
            doc.Close();
            // Read after Close because the PDF is only complete then; MemoryStream.ToArray still
            // works on a closed stream.
            return ms.ToArray();
        }
    }

    private static bool HasPdfReceiver(SPList list)
    {
        return list.EventReceivers.Any(r => r.Class.EndsWith(".PDFUploadMetadataExtractor.ListItemEventReceiver") && r.Type == SPEventReceiverType.ItemAdded);
    }

    private static object Upload(SPList library, string name, byte[] content)
    {
        // Title is read as soon as Add returns, so the tests see whatever the receiver set during
        // the upload.
        return library.RootFolder.Files.Add(name, content).Item["Title"];
    }

    [Theory, InlineData("2010"), InlineData("2013")]
    public void ActivationAttachesTheReceiverToVisibleDocumentLibrariesOnly(string version)
    {
        SPWeb web = FarmHost.MakeWeb(version);
        FarmHost.Feature(version, web, true);

        Assert.True(HasPdfReceiver(web.Lists.TryGetList("Documents")));
        Assert.False(HasPdfReceiver(web.Lists.TryGetList("Hidden Documents")));
        Assert.False(HasPdfReceiver(web.Lists.TryGetList("Tasks")));
    }

    [Theory, InlineData("2010"), InlineData("2013")]
    public void OnlyAPdfWithADocumentTitleSetsTheItemTitle(string version)
    {
        SPWeb web = FarmHost.MakeWeb(version);
        FarmHost.Feature(version, web, true);
        SPList documents = web.Lists.TryGetList("Documents");

        // An upper-case extension still counts. A PDF without a title, a text file and an
        // unparsable PDF leave Title null, and the count shows all four files were stored anyway.
        Assert.Equal("Annual Report", Upload(documents, "report.PDF", Pdf("Annual Report")));
        Assert.Null(Upload(documents, "untitled.pdf", Pdf(null)));
        Assert.Null(Upload(documents, "notes.txt", System.Text.Encoding.ASCII.GetBytes("Title")));
        Assert.Null(Upload(documents, "broken.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 broken")));
        Assert.Equal(4, documents.Items.Count);
    }

    [Theory, InlineData("2010"), InlineData("2013")]
    public void ALibraryAddedAfterActivationGetsTheReceiver(string version)
    {
        SPWeb web = FarmHost.MakeWeb(version);
        FarmHost.Feature(version, web, true);
        // Lists.Add returns the new list's Guid, which the indexer turns into the list.
        SPList added = web.Lists[web.Lists.Add("New Documents", "", SPListTemplateType.DocumentLibrary)];
        SPList list = web.Lists[web.Lists.Add("New Tasks", "", SPListTemplateType.GenericList)];

        Assert.Equal("Added", Upload(added, "added.pdf", Pdf("Added")));
        Assert.False(HasPdfReceiver(list));
    }

    [Theory, InlineData("2010"), InlineData("2013")]
    public void DeactivationRemovesTheReceiverFromEveryDocumentLibrary(string version)
    {
        SPWeb web = FarmHost.MakeWeb(version);
        FarmHost.Feature(version, web, true);
        SPList hidden = web.Lists.TryGetList("Hidden Documents");
        // ListAdded does not check Hidden, so a hidden library can hold the receiver too.
        if (version == "2010") obrero.SharePoint2010.PDFUploadMetadataExtractor.ListEventReceiver.AddListItemEventReceiver(hidden, SPEventReceiverType.ItemAdded);
        else obrero.SharePoint2013.PDFUploadMetadataExtractor.ListEventReceiver.AddListItemEventReceiver(hidden, SPEventReceiverType.ItemAdded);
        // Added after activation, so deactivation has to reach libraries it did not attach to at
        // activation.
        web.Lists.Add("New Documents", "", SPListTemplateType.DocumentLibrary);

        FarmHost.Feature(version, web, false);

        Assert.DoesNotContain(web.Lists, HasPdfReceiver);
        // After deactivation, a titled PDF no longer sets Title.
        Assert.Null(Upload(web.Lists.TryGetList("Documents"), "late.pdf", Pdf("Late")));
    }
}
