// Stand-in for SharePoint's server object model (Microsoft.SharePoint): SharePoint is the host
// program and is not rebuilt. Sites live in memory for the life of the process; every change that
// is kept is also written as one line to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    internal static class SPLog
    {
        internal static void Write(string format, params object[] args)
        {
            Console.WriteLine("[sharepoint] " + string.Format(format, args));
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        /// <summary>Stand-in only: SharePoint sets the code itself.</summary>
        public SPException(string message, int errorCode) : base(message) { HResult = errorCode; }
        public int ErrorCode { get { return HResult; } }
    }

    /// <summary>A handle on the site collection whose URL begins the given URL.</summary>
    public class SPSite : IDisposable
    {
        static readonly List<SPWeb> sites = new List<SPWeb>();
        readonly SPWeb web;

        /// <summary>Opens the site collection at that URL, created empty the first time.</summary>
        public SPSite(string requestUrl)
        {
            string url = requestUrl.Split('?', '#')[0].TrimEnd('/');
            lock (sites)
            {
                web = sites.Where(s => url.Equals(s.Url, StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.Url.Length).FirstOrDefault();
                // A URL under no known site creates a new, empty site collection here. SharePoint
                // instead throws FileNotFoundException when it finds no site at the URL.
                if (web == null)
                {
                    web = new SPWeb(url);
                    sites.Add(web);
                }
            }
        }

        public string Url { get { return web.Url; } }
        public bool AllowUnsafeUpdates { get; set; }
        /// <summary>
        /// Each call returns the same shared SPWeb. SharePoint opens a new SPWeb object on each
        /// call, and the caller must dispose it.
        /// </summary>
        public SPWeb OpenWeb() { return web; }
        public SPWorkflowManager WorkflowManager { get { return new SPWorkflowManager(); } }
        public SPWebApplication WebApplication { get { return new SPWebApplication(web.Url); } }
        /// <summary>
        /// Close and Dispose do nothing here. In SharePoint they release the site's unmanaged
        /// resources.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        readonly HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(string url)
        {
            Url = url;
            Lists = new SPListCollection(this);
            ContentTypes = new SPContentTypeCollection();
            WorkflowTemplates = new SPWorkflowTemplateCollection();
            AllUsers = new SPUserCollection();
            Folders = new SPFolderCollection(this);
        }

        public string Url { get; private set; }
        /// <summary>A secret of this web's, for the life of the process: what a FormDigest control renders.</summary>
        internal readonly string FormDigest = Guid.NewGuid().ToString("N");
        /// <summary>
        /// For a site at the server root this gives an empty string. SharePoint's ServerRelativeUrl
        /// gives / there.
        /// </summary>
        public string ServerRelativeUrl { get { return new Uri(Url).AbsolutePath.TrimEnd('/'); } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get; private set; }
        public SPContentTypeCollection ContentTypes { get; private set; }
        public SPWorkflowTemplateCollection WorkflowTemplates { get; private set; }
        public SPUserCollection AllUsers { get; private set; }
        public SPFolderCollection Folders { get; private set; }

        /// <summary>Web-relative path of an absolute, server-relative or web-relative URL, query string dropped.</summary>
        internal string RelativePath(string url)
        {
            url = url.Split('?', '#')[0];
            if (url.StartsWith(Url, StringComparison.OrdinalIgnoreCase))
                url = url.Substring(Url.Length);
            else if (url.StartsWith("/") && url.StartsWith(ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                url = url.Substring(ServerRelativeUrl.Length);
            return url.Trim('/');
        }

        public SPList GetListFromUrl(string listUrl)
        {
            string path = RelativePath(listUrl);
            SPList list = Lists.Cast<SPList>()
                .Where(l => path.Equals(l.RootFolder.Url, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(l.RootFolder.Url + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(l => l.RootFolder.Url.Length).FirstOrDefault();
            if (list == null)
                throw new SPException("No list at " + listUrl);
            return list;
        }

        public SPFolder GetFolder(string strUrl)
        {
            string path = RelativePath(strUrl);
            SPList list = Lists.Cast<SPList>().FirstOrDefault(l => l.RootFolder.Url.Equals(path, StringComparison.OrdinalIgnoreCase));
            return list != null ? list.RootFolder : new SPFolder(this, path, folders.Contains(path), null);
        }

        internal void AddFolder(string path)
        {
            int slash = path.LastIndexOf('/');
            if (slash > 0 && !GetFolder(path.Substring(0, slash)).Exists)
                throw new SPException("The parent folder of " + path + " does not exist.");
            if (folders.Add(path))
                SPLog.Write("folder added: {0}", path);
        }

        /// <summary>
        /// As on SPSite, these release nothing here. SharePoint's SPWeb frees its unmanaged
        /// resources when closed or disposed.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }

    public class SPContext
    {
        SPContext(HttpContext context) { Site = new SPSite(context.Request.Url.AbsoluteUri); Web = Site.OpenWeb(); }

        /// <summary>The site of the current request's URL, or null outside a request.</summary>
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(HttpContext.Current); }
        }

        internal static SPContext For(HttpContext context) { return new SPContext(context); }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public class SPUser
    {
        internal SPUser(int id, string loginName, string email, string name)
        {
            ID = id; LoginName = loginName; Email = email; Name = name;
        }
        public int ID { get; private set; }
        public string LoginName { get; private set; }
        public string Email { get; private set; }
        public string Name { get; private set; }
    }

    public class SPUserCollection : IEnumerable
    {
        readonly List<SPUser> users = new List<SPUser>();

        /// <summary>Throws for a login that is not a user of the site.</summary>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = users.FirstOrDefault(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    throw new SPException("User cannot be found: " + loginName);
                return user;
            }
        }

        /// <summary>
        /// The notes argument is ignored here. SharePoint keeps it on the user as Notes.
        /// </summary>
        public void Add(string loginName, string email, string name, string notes)
        {
            users.Add(new SPUser(users.Count + 1, loginName, email, name));
            SPLog.Write("user added: {0}", loginName);
        }

        public IEnumerator GetEnumerator() { return users.GetEnumerator(); }
    }

    public sealed class SPContentTypeId
    {
        readonly string id;
        public SPContentTypeId(string id) { this.id = id; }
        public override string ToString() { return id; }
        public override bool Equals(object obj) { return obj is SPContentTypeId && string.Equals(id, obj.ToString(), StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return id.ToUpperInvariant().GetHashCode(); }
    }

    public class SPContentType
    {
        internal SPContentType(SPContentTypeId id, string name)
        {
            Id = id; Name = name; WorkflowAssociations = new SPWorkflowAssociationCollection();
        }
        public SPContentTypeId Id { get; private set; }
        public string Name { get; private set; }
        public SPWorkflowAssociationCollection WorkflowAssociations { get; private set; }
        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association) { return WorkflowAssociations.Add(association, Name); }
        public void UpdateWorkflowAssociation(SPWorkflowAssociation association) { WorkflowAssociations.Update(association, Name); }
    }

    /// <summary>The site's content types: Item (0x01) and Document (0x0101).</summary>
    public class SPContentTypeCollection
    {
        readonly List<SPContentType> types = new List<SPContentType>
        {
            new SPContentType(new SPContentTypeId("0x01"), "Item"),
            new SPContentType(new SPContentTypeId("0x0101"), "Document")
        };

        public SPContentType this[SPContentTypeId id] { get { return types.FirstOrDefault(t => t.Id.Equals(id)); } }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPAlternateUrl
    {
        internal SPAlternateUrl(string incomingUrl) { IncomingUrl = incomingUrl; }
        public string IncomingUrl { get; private set; }
    }

    public class SPAlternateUrlCollection : List<SPAlternateUrl> { }

    public class SPWebApplication
    {
        internal SPWebApplication(string url) { AlternateUrls = new SPAlternateUrlCollection { new SPAlternateUrl(url) }; }
        public SPAlternateUrlCollection AlternateUrls { get; private set; }
    }
}
