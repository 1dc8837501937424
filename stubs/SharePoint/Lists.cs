// Stand-in for SharePoint's lists, items, fields, files and folders (Microsoft.SharePoint), in
// memory; GetItems evaluates the CAML Where that WorkflowTools builds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Lists live in one SPListCollection per web. An item made by Items.Add stays out of its list
    /// until its first Update, which gives it the next ID, appends it and tells SPWorkflowManager.
    /// An item's values sit in one dictionary keyed by the internal name of the matching field, and
    /// GetItems filters a snapshot of the items through Caml.Matches.
    /// </summary>
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Contacts = 105, Tasks = 107, XMLForm = 115, WorkflowHistory = 140 }
    public enum SPFieldType { Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10, URL = 11, Guid = 14, User = 20 }
    public enum SPOpenBinaryOptions { None = 0, SkipVirusScan = 1 }

    public class SPListCollection : IEnumerable
    {
        readonly SPWeb web;
        readonly List<SPList> lists = new List<SPList>();
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = lists.FirstOrDefault(l => l.ID == uniqueID);
                if (list == null) throw new SPException("List does not exist: " + uniqueID);
                return list;
            }
        }

        /// <summary>Adds a list (a library keeps its files under /title, other lists under /Lists/title) and returns its id.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = new SPList(web, title, description, templateType);
            lists.Add(list);
            SPLog.Write("list added: {0} ({1})", title, templateType);
            return list.ID;
        }

        internal SPList Ensure(string title, SPListTemplateType templateType)
        {
            return lists.FirstOrDefault(l => l.Title.Equals(title, StringComparison.OrdinalIgnoreCase))
                ?? this[Add(title, title, templateType)];
        }

        public IEnumerator GetEnumerator() { return lists.GetEnumerator(); }
    }

    public class SPList
    {
        int lastId;

        internal SPList(SPWeb web, string title, string description, SPListTemplateType templateType)
        {
            ID = Guid.NewGuid();
            Title = title;
            BaseTemplate = templateType;
            ParentWeb = web;
            RootFolder = new SPFolder(web, (templateType == SPListTemplateType.DocumentLibrary || templateType == SPListTemplateType.XMLForm ? "" : "Lists/") + title, true, this);
            Fields = new SPFieldCollection();
            Fields.Add("ID", SPFieldType.Counter, false);
            Fields.Add("Title", SPFieldType.Text, false);
            Items = new SPListItemCollection(this, new List<SPListItem>());
            WorkflowAssociations = new SPWorkflowAssociationCollection();
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPListItemCollection Items { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
        internal int NextId() { return ++lastId; }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Items.Cast<SPListItem>().FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist: " + id + " in " + Title);
            return item;
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only the Where element is read here: an OrderBy in the query is ignored, and SPQuery
            // has no RowLimit or ViewFields, so every match comes back in insertion order, whereas
            // SharePoint sorts and limits the result.
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            return new SPListItemCollection(this, Items.Cast<SPListItem>().Where(i => where == null || Caml.Matches(where, i)).ToList());
        }

        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association) { return WorkflowAssociations.Add(association, Title); }
        public void UpdateWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Update(association, Title); }
    }

    public class SPField
    {
        /// <summary>
        /// Display and internal name are the same string here; SharePoint encodes characters such
        /// as spaces in the internal name, so "Due Date" becomes Due_x0020_Date.
        /// </summary>
        internal SPField(string name, SPFieldType type) { Id = Guid.NewGuid(); InternalName = Title = name; Type = type; }
        public Guid Id { get; private set; }
        public string InternalName { get; private set; }
        public string Title { get; private set; }
        public SPFieldType Type { get; private set; }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(string name, Guid lookupList) : base(name, SPFieldType.Lookup) { LookupList = lookupList.ToString("B"); }
        public string LookupList { get; private set; }
    }

    public class SPFieldCollection
    {
        readonly List<SPField> fields = new List<SPField>();

        public SPField this[string strDisplayName]
        {
            get
            {
                SPField field = fields.FirstOrDefault(f => f.Title == strDisplayName);
                if (field == null) throw new ArgumentException("Field does not exist: " + strDisplayName);
                return field;
            }
        }

        public SPField this[Guid id] { get { return fields.FirstOrDefault(f => f.Id == id); } }

        /// <summary>Null when the list has no field of that internal name.</summary>
        public SPField GetFieldByInternalName(string strName) { return fields.FirstOrDefault(f => f.InternalName == strName); }

        internal SPField Find(string name) { return fields.FirstOrDefault(f => f.InternalName == name || f.Title == name); }

        /// <summary>
        /// bRequired is ignored here, as it is by AddLookup, while SharePoint marks the field
        /// required.
        /// </summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired) { return Add(new SPField(strDisplayName, type)); }

        public string AddLookup(string displayName, Guid lookupListId, bool bRequired) { return Add(new SPFieldLookup(displayName, lookupListId)); }

        string Add(SPField field)
        {
            fields.Add(field);
            return field.InternalName;
        }
    }

    public class SPListItem
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list)
        {
            ParentList = list;
            values["GUID"] = Guid.NewGuid();
            Workflows = new SPWorkflowCollection();
        }

        public SPList ParentList { get; private set; }
        public SPFile File { get; internal set; }
        public SPWorkflowCollection Workflows { get; private set; }
        public int ID { get { return values.ContainsKey("ID") ? (int)values["ID"] : 0; } }
        public Guid UniqueId { get { return (Guid)values["GUID"]; } }
        public string Title { get { return (string)this["Title"]; } set { this["Title"] = value; } }

        string Key(string name)
        {
            SPField field = ParentList.Fields.Find(name);
            return field != null ? field.InternalName : name;
        }

        string Key(Guid id)
        {
            SPField field = ParentList.Fields[id];
            return field != null ? field.InternalName : id.ToString("B");
        }

        /// <summary>A field's value by internal or display name; null when unset.</summary>
        public object this[string fieldName]
        {
            get { object value; return values.TryGetValue(Key(fieldName), out value) ? value : null; }
            // A name that matches no field is stored under that name here, while SharePoint throws
            // ArgumentException for a field the list does not have.
            set { values[Key(fieldName)] = value; }
        }

        public object this[Guid fieldId]
        {
            get { object value; return values.TryGetValue(Key(fieldId), out value) ? value : null; }
            set { values[Key(fieldId)] = value; }
        }

        /// <summary>The item's content type on the site: the one named by ContentTypeId, else Item or Document.</summary>
        public SPContentType ContentType
        {
            get
            {
                string id = (string)this["ContentTypeId"] ?? (File != null ? "0x0101" : "0x01");
                return ParentList.ParentWeb.ContentTypes[new SPContentTypeId(id)];
            }
        }

        public string Xml
        {
            get
            {
                return new XElement("row", values.Select(v => new XAttribute("ows_" + XmlConvert.EncodeLocalName(v.Key),
                    Convert.ToString(v.Value, CultureInfo.InvariantCulture)))).ToString(SaveOptions.DisableFormatting);
            }
        }

        internal IEnumerable<KeyValuePair<string, object>> Values { get { return values; } }

        /// <summary>Saves the item (a new one is added to its list) and hands a task change to the workflow waiting on it.</summary>
        public void Update()
        {
            if (ID == 0)
            {
                values["ID"] = ParentList.NextId();
                ParentList.Items.Append(this);
                SPLog.Write("item added: {0} #{1} '{2}'", ParentList.Title, ID, Title);
            }
            else
                SPLog.Write("item updated: {0} #{1} '{2}'", ParentList.Title, ID, Title);
            SPWorkflowManager.OnItemUpdated(this);
        }

        public void SystemUpdate() { Update(); }

        public void Delete()
        {
            ParentList.Items.Remove(this);
            SPLog.Write("item deleted: {0} #{1} '{2}'", ParentList.Title, ID, Title);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly SPList list;
        readonly List<SPListItem> items;
        internal SPListItemCollection(SPList list, List<SPListItem> items) { this.list = list; this.items = items; }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }

        /// <summary>A new item of the list; it is added when it is updated.</summary>
        public SPListItem Add() { return new SPListItem(list); }

        internal void Append(SPListItem item) { items.Add(item); }
        internal void Remove(SPListItem item) { items.Remove(item); }
        public IEnumerator GetEnumerator() { return items.ToList().GetEnumerator(); }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    /// <summary>Evaluates a CAML Where: And, Or and the comparisons, by the Value's Type.</summary>
    internal static class Caml
    {
        internal static bool Matches(XElement node, SPListItem item)
        {
            switch (node.Name.LocalName)
            {
                case "Where":
                case "And": return node.Elements().All(e => Matches(e, item));
                case "Or": return node.Elements().Any(e => Matches(e, item));
            }
            XElement fieldRef = node.Element("FieldRef");
            XElement valueNode = node.Element("Value");
            string actual = Convert.ToString(item[(string)fieldRef.Attribute("Name")], CultureInfo.InvariantCulture);
            bool empty = string.IsNullOrEmpty(actual);
            if (node.Name.LocalName == "IsNull") return empty;
            if (node.Name.LocalName == "IsNotNull") return !empty;
            if (empty) return false;

            string type = (string)valueNode.Attribute("Type");
            string expected = valueNode.Value;
            bool byId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            if (type == "Lookup")
            {
                int separator = actual.IndexOf(";#", StringComparison.Ordinal);
                if (separator >= 0) actual = byId ? actual.Substring(0, separator) : actual.Substring(separator + 2);
            }

            int order;
            if (type == "Integer" || type == "Counter" || type == "Number" || type == "Currency" || (type == "Lookup" && byId))
                order = double.Parse(actual, CultureInfo.InvariantCulture).CompareTo(double.Parse(expected, CultureInfo.InvariantCulture));
            else if (type == "DateTime")
                order = DateTime.Parse(actual, CultureInfo.InvariantCulture).CompareTo(DateTime.Parse(expected, CultureInfo.InvariantCulture));
            else if (type == "Boolean")
                order = ToBool(actual).CompareTo(ToBool(expected));
            else
                order = string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);

            switch (node.Name.LocalName)
            {
                case "Eq": return order == 0;
                case "Neq": return order != 0;
                case "Gt": return order > 0;
                case "Geq": return order >= 0;
                case "Lt": return order < 0;
                case "Leq": return order <= 0;
                case "BeginsWith": return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Any other element, such as In or DateRangesOverlap, throws here, while SharePoint's
            // CAML evaluates them.
            throw new ArgumentException("CAML element " + node.Name.LocalName + " is not evaluated here.");
        }

        static bool ToBool(string value) { return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase); }
    }

    public class SPFolder
    {
        readonly SPWeb web;
        internal SPFolder(SPWeb web, string url, bool exists, SPList list)
        {
            this.web = web; Url = url; Exists = exists;
            Files = new SPFileCollection(list, this);
        }
        /// <summary>Web-relative URL.</summary>
        public string Url { get; private set; }
        public bool Exists { get; private set; }
        public string ServerRelativeUrl { get { return web.ServerRelativeUrl + "/" + Url; } }
        public SPFileCollection Files { get; private set; }
    }

    public class SPFolderCollection
    {
        readonly SPWeb web;
        internal SPFolderCollection(SPWeb web) { this.web = web; }

        public SPFolder Add(string strUrl)
        {
            string path = web.RelativePath(strUrl);
            web.AddFolder(path);
            return web.GetFolder(path);
        }
    }

    public class SPFileCollection
    {
        readonly SPList list;
        readonly SPFolder folder;
        internal SPFileCollection(SPList list, SPFolder folder) { this.list = list; this.folder = folder; }

        /// <summary>Adds a file to the folder's library, with its item.</summary>
        public SPFile Add(string urlOfFile, byte[] file)
        {
            if (list == null) throw new SPException(folder.Url + " is not a library.");
            SPListItem item = list.Items.Add();
            item["FileLeafRef"] = urlOfFile;
            item["Title"] = Path.GetFileNameWithoutExtension(urlOfFile);
            item.File = new SPFile(item, folder.ServerRelativeUrl + "/" + urlOfFile, file);
            item.Update();
            SPLog.Write("file saved: {0}", item.File.ServerRelativeUrl);
            return item.File;
        }
    }

    public class SPFile
    {
        byte[] content;
        internal SPFile(SPListItem item, string serverRelativeUrl, byte[] content)
        {
            Item = item; ServerRelativeUrl = serverRelativeUrl; this.content = content;
        }

        public SPListItem Item { get; private set; }
        public string ServerRelativeUrl { get; private set; }

        public Stream OpenBinaryStream() { return new MemoryStream(content, false); }
        /// <summary>
        /// openOptions is ignored here; there is no virus scan to skip.
        /// </summary>
        public Stream OpenBinaryStream(SPOpenBinaryOptions openOptions) { return OpenBinaryStream(); }

        public void SaveBinary(Stream file)
        {
            MemoryStream copy = new MemoryStream();
            file.CopyTo(copy);
            content = copy.ToArray();
            SPLog.Write("file saved: {0}", ServerRelativeUrl);
        }
    }
}
