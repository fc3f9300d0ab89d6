// Stand-in for SharePoint's LINQ to SharePoint (Microsoft.SharePoint.Linq): SubmitChanges writes each
// pending entity's properties as a new item of its list on the site at the context's URL, making the
// list on first use in place of the solution's list provisioning.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Linq
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ChoiceAttribute : Attribute
    {
        public string Value { get; set; }
    }

    internal interface IPendingEntities
    {
        void Submit(SPWeb web);
    }

    public class EntityList<T> : IPendingEntities
    {
        private readonly string title;
        private readonly List<T> pending = new List<T>();
        internal EntityList(string title) { this.title = title; }
        public void InsertOnSubmit(T entity) { pending.Add(entity); }

        void IPendingEntities.Submit(SPWeb web)
        {
            SPList list = web.Lists.TryGetList(title) ?? web.Lists[web.Lists.Add(title, "", SPListTemplateType.GenericList)];
            foreach (T entity in pending)
            {
                SPListItem item = list.AddItem();
                foreach (var p in typeof(T).GetProperties()) item[p.Name] = p.GetValue(entity, null);
                item.Update();
            }
            pending.Clear();
        }
    }

    public class DataContext : IDisposable
    {
        private readonly Dictionary<string, IPendingEntities> lists = new Dictionary<string, IPendingEntities>();

        public DataContext(string requestUrl) { Web = requestUrl; }

        public string Web { get; }

        public EntityList<T> GetList<T>(string listName)
        {
            if (!lists.TryGetValue(listName, out IPendingEntities list)) lists[listName] = list = new EntityList<T>(listName);
            return (EntityList<T>)list;
        }

        public void SubmitChanges()
        {
            using (SPSite site = new SPSite(Web))
            {
                SPWeb web = site.RootWeb;
                foreach (IPendingEntities list in lists.Values) list.Submit(web);
            }
        }

        public void Dispose() { }
    }
}
