// Stand-in for SharePoint's farm (Microsoft.SharePoint.Administration): a fixed topology made once
// per process, and the farm store, one XML file (SPFARM_STORE, else sharepoint-farm.xml in the
// temp folder) that keeps the job definitions and the Central Administration site's list items.
// Each Update or Delete reads the file, changes its own record and writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    using Microsoft.SharePoint.Administration;

    internal static class SPFarmStore
    {
        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("SPFARM_STORE") ?? Path.Combine(Path.GetTempPath(), "sharepoint-farm.xml"); }
        }

        internal static XElement Load()
        {
            return File.Exists(FilePath) ? XElement.Load(FilePath) : new XElement("Farm");
        }

        internal static void Change(Action<XElement> change)
        {
            XElement root = Load();
            change(root);
            // Carriage returns are written as character references so that scripts come back unchanged.
            using (XmlWriter writer = XmlWriter.Create(FilePath, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                root.Save(writer);
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    [Flags]
    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }

    public abstract class SPPersistedObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; set; }
        public virtual string DisplayName { get { return Name; } }
    }

    public sealed class SPFarm : SPPersistedObject
    {
        private static SPFarm local;

        private SPFarm()
        {
            // Fixed ids, and the same topology built in every process on first use of Local, stand
            // where SharePoint reads the farm from its configuration database; there, Local is
            // null on a server not joined to a farm.
            Id = new Guid("5e1f0000-0000-4000-8000-000000000001");
            Servers = new List<SPServer> { new SPServer(new Guid("5e1f0000-0000-4000-8000-000000000002"), Environment.MachineName) };
            SPWebService web = new SPWebService(new Guid("5e1f0000-0000-4000-8000-000000000004"));
            web.WebApplications.Add(new SPAdministrationWebApplication(new Guid("5e1f0000-0000-4000-8000-000000000005"), "SharePoint Central Administration v4",
                "http://" + Environment.MachineName.ToLowerInvariant() + ":2010/"));
            web.WebApplications.Add(new SPWebApplication(new Guid("5e1f0000-0000-4000-8000-000000000006"), "SharePoint - 80",
                "http://" + Environment.MachineName.ToLowerInvariant() + "/"));
            Services = new SPServiceCollection { new SPTimerService(new Guid("5e1f0000-0000-4000-8000-000000000003")), web };
        }

        public static SPFarm Local { get { return local ?? (local = new SPFarm()); } }
        public SPServiceCollection Services { get; }
        public List<SPServer> Servers { get; }
    }

    public class SPServer : SPPersistedObject
    {
        internal SPServer(Guid id, string name) { Id = id; Name = name; }
        public static SPServer Local { get { return SPFarm.Local.Servers.First(s => s.Name == Environment.MachineName); } }
    }

    public class SPServiceCollection : List<SPService>
    {
        public T GetValue<T>() where T : SPService { return this.OfType<T>().FirstOrDefault(); }
    }

    public abstract class SPService : SPPersistedObject
    {
        protected SPService(Guid id, string typeName) { Id = id; Name = TypeName = typeName; }
        public string TypeName { get; }
        public IEnumerable<SPJobDefinition> JobDefinitions { get { return SPJobDefinition.LoadAll(Id); } }
    }

    public sealed class SPTimerService : SPService
    {
        internal SPTimerService(Guid id) : base(id, "Microsoft SharePoint Foundation Timer") { }
    }

    public class SPWebService : SPService
    {
        internal SPWebService(Guid id) : base(id, "Microsoft SharePoint Foundation Web Application") { }
        public List<SPWebApplication> WebApplications { get; } = new List<SPWebApplication>();
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal SPWebApplication(Guid id, string name, string url)
        {
            Id = id;
            Name = name;
            Sites = new SPSiteCollection(url);
        }

        public SPSiteCollection Sites { get; }
        public IEnumerable<SPJobDefinition> JobDefinitions { get { return SPJobDefinition.LoadAll(Id); } }
    }

    public sealed class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(Guid id, string name, string url) : base(id, name, url) { }
        public static SPAdministrationWebApplication Local { get { return SPFarm.Local.Services.GetValue<SPWebService>().WebApplications.OfType<SPAdministrationWebApplication>().First(); } }
    }

    /// <summary>One site collection, at the web application's root.</summary>
    public class SPSiteCollection
    {
        private readonly string url;
        internal SPSiteCollection(string url) { this.url = url; }
        /// <summary>
        /// Only index 0 gives a site, and a new SPSite on each call, whereas SharePoint indexes
        /// every site collection of the web application.
        /// </summary>
        public SPSite this[int index] { get { return index == 0 ? new SPSite(url) : throw new ArgumentOutOfRangeException(nameof(index)); } }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        private Guid parentId;

        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : this(name, service.Id, server, lockType) { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : this(name, webApplication.Id, server, lockType) { }

        private SPJobDefinition(string name, Guid parentId, SPServer server, SPJobLockType lockType)
        {
            Id = Guid.NewGuid();
            Name = name;
            this.parentId = parentId;
            Server = server;
            LockType = lockType;
        }

        public string Title { get; set; }
        public override string DisplayName { get { return string.IsNullOrEmpty(Title) ? Name : Title; } }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public bool IsDisabled { get; set; }
        public SPSchedule Schedule { get; set; }
        public Hashtable Properties { get; } = new Hashtable();

        public virtual void Execute(Guid targetInstanceId) { }

        public virtual bool OnBackup(object sender, Backup.SPBackupInformation info) { return true; }

        public virtual void Update()
        {
            // A name clash under the same parent throws InvalidOperationException here, where
            // SharePoint throws SPDuplicateObjectException.
            SPFarmStore.Change(root =>
            {
                // As in SharePoint, no two objects under one parent share a name.
                if (root.Elements("Job").Any(j => (Guid)j.Attribute("Parent") == parentId && (Guid)j.Attribute("Id") != Id && string.Equals((string)j.Attribute("Name"), Name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("An object named \"" + Name + "\" already exists under the parent " + parentId + ".");
                Mine(root).Remove();
                root.Add(new XElement("Job", new XAttribute("Type", GetType().FullName + ", " + GetType().Assembly.GetName().Name),
                    new XAttribute("Id", Id), new XAttribute("Name", Name), new XAttribute("Title", Title ?? ""),
                    new XAttribute("Parent", parentId), new XAttribute("Server", Server == null ? "" : Server.Id.ToString()),
                    new XAttribute("LockType", LockType), new XAttribute("Disabled", IsDisabled),
                    Schedule == null ? null : Schedule.ToXml(),
                    Properties.Keys.Cast<object>().Select(k => new XElement("Property", new XAttribute("Key", k), Properties[k]))));
            });
        }

        public virtual void Delete()
        {
            SPFarmStore.Change(root => Mine(root).Remove());
        }

        private IEnumerable<XElement> Mine(XElement root)
        {
            return root.Elements("Job").Where(j => (Guid)j.Attribute("Id") == Id);
        }

        /// <summary>Each stored job of a service or web application, made with its type's parameterless constructor.</summary>
        internal static IEnumerable<SPJobDefinition> LoadAll(Guid parentId)
        {
            List<SPJobDefinition> jobs = new List<SPJobDefinition>();
            foreach (XElement e in SPFarmStore.Load().Elements("Job").Where(j => (Guid)j.Attribute("Parent") == parentId))
            {
                SPJobDefinition job = (SPJobDefinition)Activator.CreateInstance(Type.GetType((string)e.Attribute("Type"), true), true);
                job.Id = (Guid)e.Attribute("Id");
                job.Name = (string)e.Attribute("Name");
                job.Title = (string)e.Attribute("Title");
                job.parentId = parentId;
                job.Server = SPFarm.Local.Servers.FirstOrDefault(s => s.Id.ToString() == (string)e.Attribute("Server"));
                job.LockType = (SPJobLockType)Enum.Parse(typeof(SPJobLockType), (string)e.Attribute("LockType"));
                job.IsDisabled = (bool)e.Attribute("Disabled");
                job.Schedule = SPSchedule.FromXml(e.Element("Schedule"));
                // Each property comes back as a string, whatever type was stored, unlike
                // SharePoint, which keeps the stored value's type.
                foreach (XElement p in e.Elements("Property"))
                    job.Properties[(string)p.Attribute("Key")] = p.Value;
                jobs.Add(job);
            }
            return jobs;
        }
    }

    /// <summary>A schedule is kept as its type and its public properties.</summary>
    public abstract class SPSchedule
    {
        internal XElement ToXml()
        {
            return new XElement("Schedule", new XAttribute("Type", GetType().Name),
                GetType().GetProperties().Select(p => new XAttribute(p.Name, p.GetValue(this, null))));
        }

        internal static SPSchedule FromXml(XElement e)
        {
            if (e == null) return null;
            SPSchedule s = (SPSchedule)Activator.CreateInstance(typeof(SPSchedule).Assembly.GetType(typeof(SPSchedule).Namespace + "." + (string)e.Attribute("Type"), true));
            foreach (var p in s.GetType().GetProperties())
                p.SetValue(s, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, (string)e.Attribute(p.Name)) : Convert.ChangeType((string)e.Attribute(p.Name), p.PropertyType), null);
            return s;
        }

        public override string ToString()
        {
            return GetType().Name.Substring(2).Replace("Schedule", "") + ": " +
                string.Join(", ", GetType().GetProperties().Select(p => p.Name + " " + p.GetValue(this, null)));
        }
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }
        public int EndMinute { get; set; }
    }

    /// <summary>The stand-in's own base of the schedules that run between a begin and an end time.</summary>
    public abstract class TimeRangeSchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
    }

    public class SPDailySchedule : TimeRangeSchedule { }

    public class SPWeeklySchedule : TimeRangeSchedule
    {
        public DayOfWeek BeginDayOfWeek { get; set; }
        public DayOfWeek EndDayOfWeek { get; set; }
    }

    public class SPMonthlySchedule : TimeRangeSchedule
    {
        public int BeginDay { get; set; }
        public int EndDay { get; set; }
    }

    public class SPMonthlyByDaySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int BeginWeek { get; set; }
        public DayOfWeek BeginDay { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration.Backup
{
    public class SPBackupInformation { }
}
