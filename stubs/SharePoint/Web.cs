// Stand-in for SharePoint's page and web-part classes and its utilities (Microsoft.SharePoint.Utilities,
// .WebControls, .WebPartPages): plain ASP.NET underneath.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint
{
    public static class SPResource
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "WorkflowFailedAlreadyRunningMessage", "This workflow is already running on this item." },
            { "ListVersionMismatch", "The list was changed by someone else; reload it and try again." },
            { "WorkflowFailedStartMessage", "The workflow could not be started." }
        };

        public static string GetString(string name, params object[] values)
        {
            string text;
            return strings.TryGetValue(name, out text) ? string.Format(text, values) : name;
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, CheckUrl = 1, Trusted = 2, RelativeToLayoutsPage = 4, UseSource = 8, Static = 16, DoNotEncodeUrl = 32 }

    public static class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            return Redirect(url, flags, context, null);
        }

        /// <summary>
        /// Redirects, ending the response: RelativeToLayoutsPage puts the URL under the web's
        /// /_layouts/, the query string is appended, and CheckUrl refuses (returns false for) an
        /// empty URL or one on another host.
        /// </summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            SPWeb web = SPContext.For(context).Web;
            if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0)
                url = web.ServerRelativeUrl + "/_layouts/" + url;
            if ((flags & SPRedirectFlags.CheckUrl) != 0)
            {
                Uri target;
                if (string.IsNullOrEmpty(url) || !Uri.TryCreate(context.Request.Url, url, out target)
                    || !string.Equals(target.Authority, context.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            if (!string.IsNullOrEmpty(queryString))
                url += (url.IndexOf('?') < 0 ? "?" : "&") + queryString;
            context.Response.Redirect(url, true);
            return true;
        }

        /// <summary>True when the request posts the current web's form digest, as its FormDigest control renders it.</summary>
        public static bool ValidateFormDigest()
        {
            HttpContext context = HttpContext.Current;
            return context != null && context.Request.Form[Microsoft.SharePoint.WebControls.FormDigest.FieldName] == SPContext.For(context).Web.FormDigest;
        }

        /// <summary>Stands in for the farm's outgoing mail: the message is written to standard output.</summary>
        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            SPLog.Write("mail sent: to '{0}' subject '{1}'", to, subject);
            return true;
        }
    }

    public static class SPHttpUtility
    {
        public static string UrlKeyValueEncode(string keyOrValueToEncode)
        {
            return keyOrValueToEncode == null ? null : Uri.EscapeDataString(keyOrValueToEncode);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page { }

    /// <summary>The hidden field whose value a post carries to show that it comes from a page of this web.</summary>
    public class FormDigest : Control
    {
        internal const string FieldName = "__REQUESTDIGEST";

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, FieldName);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, SPContext.For(HttpContext.Current).Web.FormDigest);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
    }

    public class SPControl : Control
    {
        public static SPWeb GetContextWeb(HttpContext context) { return SPContext.For(context).Web; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None, Personal, Shared }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { FriendlyName = name; }
        public string FriendlyName { get; private set; }
    }

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>Mono's WebPart leaves Direction unimplemented; a web part has none of its own.</summary>
        public override System.Web.UI.WebControls.ContentDirection Direction
        {
            get { return System.Web.UI.WebControls.ContentDirection.NotSet; }
            set { }
        }
    }
}
