// Stand-in for SharePoint's host: does what SharePoint's feature activation, upload pages, timer
// service and list views would do, and no more.
//   site 2010|2013 FILE...   a web with libraries; the feature activated, each FILE uploaded, deactivated
//   timer [JOB]              runs the named job (with no name, each enabled job) as the timer service does
//   list TITLE               prints the items of that list of the Central Administration site
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

public static class FarmHost
{
    public static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0] : "";
        if (command == "site" && args.Length > 1 && (args[1] == "2010" || args[1] == "2013"))
            Site(args[1], args.Skip(2).ToArray());
        else if (command == "timer")
            Timer(args.Length > 1 ? args[1] : null);
        else if (command == "list" && args.Length > 1)
            PrintList(args[1]);
        else
        {
            Console.Error.WriteLine("usage: FarmHost site 2010|2013 FILE... | timer [JOB] | list TITLE");
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// A web with a visible document library, a hidden one and a generic list, with the part's
    /// receivers registered as its element manifest does.
    /// </summary>
    public static SPWeb MakeWeb(string version)
    {
        SPWeb web = new SPWeb();
        SPList documents = web.Lists[web.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)];
        web.Lists[web.Lists.Add("Hidden Documents", "", SPListTemplateType.DocumentLibrary)].Hidden = true;
        web.Lists.Add("Tasks", "", SPListTemplateType.GenericList);
        if (version == "2010")
            Register(web.EventReceivers, typeof(obrero.SharePoint2010.PDFUploadMetadataExtractor.ListEventReceiver), SPEventReceiverType.ListAdded);
        else
        {
            Register(web.EventReceivers, typeof(obrero.SharePoint2013.PDFUploadMetadataExtractor.ListEventReceiver), SPEventReceiverType.ListAdded);
            Register(web.EventReceivers, typeof(obrero.SharePoint2013.PDFUploadMetadataExtractor.EventReceiver2.EventReceiver2), SPEventReceiverType.ListAdding);
            Register(documents.EventReceivers, typeof(obrero.SharePoint2013.PDFUploadMetadataExtractor.EventReceiver1.EventReceiver1), SPEventReceiverType.ItemAdded);
        }
        return web;
    }

    private static void Register(SPEventReceiverDefinitionCollection receivers, Type type, SPEventReceiverType eventType)
    {
        SPEventReceiverDefinition def = receivers.Add();
        def.Assembly = type.Assembly.FullName;
        def.Class = type.FullName;
        def.Type = eventType;
        def.Update();
    }

    /// <summary>Activates (or deactivates) the part's web-scoped feature on the web.</summary>
    public static void Feature(string version, SPWeb web, bool activate)
    {
        SPFeatureReceiver receiver = version == "2010"
            ? new obrero.SharePoint2010.PDFUploadMetadataExtractor.Features.Feature1.Feature1EventReceiver()
            : (SPFeatureReceiver)new obrero.SharePoint2013.PDFUploadMetadataExtractor.Features.Feature1.Feature1EventReceiver();
        SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = web } };
        if (activate) receiver.FeatureActivated(properties);
        else receiver.FeatureDeactivating(properties);
    }

    private static void Site(string version, string[] files)
    {
        SPWeb web = MakeWeb(version);
        Feature(version, web, true);
        PrintReceivers(web, "after activation");
        SPList documents = web.Lists.TryGetList("Documents");
        Upload(documents, files);
        SPList added = web.Lists[web.Lists.Add("New Documents", "", SPListTemplateType.DocumentLibrary)];
        Upload(added, files);
        Feature(version, web, false);
        PrintReceivers(web, "after deactivation");
    }

    private static void Upload(SPList library, string[] files)
    {
        foreach (string path in files)
        {
            SPFile file = library.RootFolder.Files.Add(Path.GetFileName(path), File.ReadAllBytes(path));
            Console.WriteLine("upload {0}/{1}: Title = {2}", library.Title, file.Name, file.Item["Title"] ?? "(empty)");
        }
    }

    private static void PrintReceivers(SPWeb web, string when)
    {
        Console.WriteLine("receivers {0}:", when);
        Console.WriteLine("  web: {0}", Describe(web.EventReceivers));
        foreach (SPList list in web.Lists)
            Console.WriteLine("  {0}{1}: {2}", list.Title, list.Hidden ? " (hidden)" : "", Describe(list.EventReceivers));
    }

    private static string Describe(IEnumerable<SPEventReceiverDefinition> receivers)
    {
        string text = string.Join(", ", receivers.Select(r => r.Type + " " + r.Class));
        return text == "" ? "none" : text;
    }

    private static void Timer(string name)
    {
        foreach (SPService service in SPFarm.Local.Services)
        {
            IEnumerable<SPJobDefinition> jobs = service.JobDefinitions;
            if (service is SPWebService)
                jobs = jobs.Concat(((SPWebService)service).WebApplications.SelectMany(w => w.JobDefinitions));
            foreach (SPJobDefinition job in jobs.Where(j => name == null ? !j.IsDisabled : j.Name == name))
            {
                Console.WriteLine("running {0}", job.Name);
                // The job runs at once with an empty target instance id, ignoring its Schedule and
                // LockType, whereas SharePoint's timer service runs a job only when its schedule
                // comes due.
                job.Execute(Guid.Empty);
            }
        }
    }

    private static void PrintList(string title)
    {
        using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
        {
            SPList list = site.RootWeb.Lists.TryGetList(title);
            foreach (SPListItem item in list == null ? new List<SPListItem>() : list.Items)
            {
                Console.WriteLine("item {0}", item.ID);
                foreach (SPField field in item.Fields)
                    Console.WriteLine("  {0}: {1}", field.InternalName, item[field.InternalName]);
            }
        }
    }
}
