// Stand-in for SharePoint (Microsoft.SharePoint): webs, lists, items, files, features and event
// receivers, with only the members that the solutions and FarmHost call. It does SharePoint's own
// work where the solutions rest on it: receiver rows are kept per list or web, adding a file makes
// its item and raises ItemAdded, adding a list raises ListAdding and ListAdded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }
    public enum SPEventReceiverType { ItemAdded = 10001, ListAdding = 104, ListAdded = 10501 }
    public enum SPEventReceiverSynchronization { Default, Synchronous, Asynchronous }
    public enum SPEventHostType { Site, Web, List, ContentType, Feature }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid Title = new Guid("{fa564e0f-0c70-4ab9-b863-0177e6ddd247}");
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPListEventProperties
    {
        public SPWeb Web { get; internal set; }
        public SPList List { get; internal set; }
    }

    public class SPItemEventProperties
    {
        public SPList List { get; internal set; }
        public SPListItem ListItem { get; internal set; }
    }

    public class SPListEventReceiver
    {
        public virtual void ListAdding(SPListEventProperties properties) { }
        public virtual void ListAdded(SPListEventProperties properties) { }
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
    }

    public class SPEventReceiverDefinition
    {
        internal SPEventReceiverDefinitionCollection Owner;
        public string Assembly { get; set; }
        public string Class { get; set; }
        public SPEventReceiverType Type { get; set; }
        public int SequenceNumber { get; set; }
        public SPEventReceiverSynchronization Synchronization { get; set; }
        public SPEventHostType HostType { get; set; }
        public Guid HostId { get; set; }

        public void Update()
        {
            if (!Owner.Rows.Contains(this)) Owner.Rows.Add(this);
        }

        public void Delete()
        {
            Owner.Rows.Remove(this);
        }

        // The receiver class is loaded by its assembly and class names, as SharePoint does; the
        // classes may be internal.
        internal object CreateReceiver()
        {
            return Activator.CreateInstance(System.Reflection.Assembly.Load(Assembly).GetType(Class, true), true);
        }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        internal readonly List<SPEventReceiverDefinition> Rows = new List<SPEventReceiverDefinition>();

        public SPEventReceiverDefinition Add()
        {
            return new SPEventReceiverDefinition { Owner = this };
        }

        internal IEnumerable<T> Receivers<T>(SPEventReceiverType type)
        {
            return Rows.Where(r => r.Type == type).OrderBy(r => r.SequenceNumber).ToList().Select(r => (T)r.CreateReceiver());
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator() { return Rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        // A web of a site (SPSite.RootWeb) keeps its list items in the farm store.
        internal readonly bool Stored;

        public SPWeb() : this(false) { }

        internal SPWeb(bool stored)
        {
            Stored = stored;
            Lists = new SPListCollection(this);
            if (stored)
                foreach (XElement l in SPFarmStore.Load().Elements("List"))
                {
                    SPList list = new SPList(this, (string)l.Attribute("Title"), SPBaseType.GenericList);
                    foreach (XElement i in l.Elements("Item"))
                        list.Items.Add(new SPListItem(list, i));
                    Lists.All.Add(list);
                }
        }

        public SPListCollection Lists { get; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public void Dispose() { }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;
        internal readonly List<SPList> All = new List<SPList>();

        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[Guid id] { get { return All.First(l => l.ID == id); } }

        public SPList TryGetList(string title)
        {
            return All.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = new SPList(web, title, templateType == SPListTemplateType.DocumentLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList);
            SPListEventProperties properties = new SPListEventProperties { Web = web, List = list };
            // Receivers run synchronously in SequenceNumber order whatever their Synchronization,
            // and nothing can cancel the add. In SharePoint, ListAdded and ItemAdded receivers run
            // asynchronously by default, and a ListAdding receiver can cancel the new list.
            foreach (SPListEventReceiver r in web.EventReceivers.Receivers<SPListEventReceiver>(SPEventReceiverType.ListAdding))
                r.ListAdding(properties);
            All.Add(list);
            foreach (SPListEventReceiver r in web.EventReceivers.Receivers<SPListEventReceiver>(SPEventReceiverType.ListAdded))
                r.ListAdded(properties);
            return list.ID;
        }

        public IEnumerator<SPList> GetEnumerator() { return All.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPList
    {
        internal SPList(SPWeb web, string title, SPBaseType baseType)
        {
            ParentWeb = web;
            Title = title;
            BaseType = baseType;
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public SPBaseType BaseType { get; }
        public bool Hidden { get; set; }
        public SPWeb ParentWeb { get; }
        public SPFolder RootFolder { get { return new SPFolder(this); } }
        public List<SPListItem> Items { get; } = new List<SPListItem>();
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();

        // The list's settings live on this object; there is nothing else to save them to.
        public void Update() { }

        public SPListItem AddItem()
        {
            return new SPListItem(this, null);
        }
    }

    public class SPFolder
    {
        private readonly SPList list;
        internal SPFolder(SPList list) { this.list = list; }
        public SPFileCollection Files { get { return new SPFileCollection(list); } }
    }

    public class SPFileCollection
    {
        private readonly SPList list;
        internal SPFileCollection(SPList list) { this.list = list; }

        public SPFile Add(string urlOfFile, byte[] file)
        {
            SPListItem item = list.AddItem();
            item.File = new SPFile(urlOfFile, file, item);
            item.SystemUpdate();
            SPItemEventProperties properties = new SPItemEventProperties { List = list, ListItem = item };
            foreach (SPItemEventReceiver r in list.EventReceivers.Receivers<SPItemEventReceiver>(SPEventReceiverType.ItemAdded))
                r.ItemAdded(properties);
            return item.File;
        }
    }

    public class SPFile
    {
        private readonly byte[] content;

        internal SPFile(string name, byte[] content, SPListItem item)
        {
            Name = name;
            this.content = content;
            Item = item;
        }

        public string Name { get; }
        public SPListItem Item { get; }
        public byte[] OpenBinary() { return (byte[])content.Clone(); }
    }

    public class SPField
    {
        public string InternalName { get; internal set; }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> saved = new Dictionary<string, object>();
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>();

        internal SPListItem(SPList list, XElement stored)
        {
            ParentList = list;
            if (stored == null) return;
            ID = (int)stored.Attribute("ID");
            foreach (XElement f in stored.Elements("Field"))
                saved[(string)f.Attribute("Name")] = f.Value;
        }

        public int ID { get; private set; }
        public SPList ParentList { get; }
        public SPFile File { get; internal set; }
        /// <summary>
        /// Only fields that have a saved value are listed, unlike SharePoint, which gives every
        /// field of the item's list.
        /// </summary>
        public IEnumerable<SPField> Fields { get { return saved.Keys.Select(k => new SPField { InternalName = k }); } }

        public object this[string name]
        {
            get { return changed.TryGetValue(name, out object v) || saved.TryGetValue(name, out v) ? v : null; }
            set { changed[name] = value; }
        }

        public object this[Guid fieldId]
        {
            get { return this[FieldName(fieldId)]; }
            set { this[FieldName(fieldId)] = value; }
        }

        private static string FieldName(Guid fieldId)
        {
            return fieldId == SPBuiltInFieldId.Title ? "Title" : fieldId.ToString();
        }

        /// <summary>Saves the changed fields and raises no event.</summary>
        public void SystemUpdate()
        {
            foreach (KeyValuePair<string, object> kv in changed) saved[kv.Key] = kv.Value;
            changed.Clear();
            if (ID == 0)
            {
                ID = ParentList.Items.Count + 1;
                ParentList.Items.Add(this);
            }
        }

        /// <summary>Saves the item; on a site's web, its record in the farm store too.</summary>
        public void Update()
        {
            bool added = ID == 0;
            SystemUpdate();
            if (!ParentList.ParentWeb.Stored) return;
            SPFarmStore.Change(root =>
            {
                XElement list = root.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == ParentList.Title);
                if (list == null) root.Add(list = new XElement("List", new XAttribute("Title", ParentList.Title)));
                // Another process may have added items since this web was read.
                if (added) ID = list.Elements("Item").Count() + 1;
                list.Elements("Item").Where(i => (int)i.Attribute("ID") == ID).Remove();
                list.Add(new XElement("Item", new XAttribute("ID", ID),
                    saved.Select(kv => new XElement("Field", new XAttribute("Name", kv.Key), kv.Value))));
            });
        }
    }

    public class SPSite : IDisposable
    {
        /// <summary>
        /// Any URL is accepted, and each gives the same stored web, whereas SharePoint throws when
        /// no site exists at the URL.
        /// </summary>
        public SPSite(string requestUrl) { Url = requestUrl; }
        public string Url { get; }
        /// <summary>
        /// Each call builds a new web from the farm store, unlike SharePoint, which returns the
        /// same web object for one SPSite.
        /// </summary>
        public SPWeb RootWeb { get { return new SPWeb(true); } }
        public void Dispose() { }
    }
}
