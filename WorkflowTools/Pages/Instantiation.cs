/*
 * An application page that reads a list id, item id, workflow template id and return URL from the
 * request, starts a workflow instance for that item through Forms.Utilities, and then redirects.
 * OnLoad reads the four values with GetContextValue before adding them back as hidden inputs, so
 * the next postback can read them again. InstantiationData is passed through as the new instance's
 * data. CreateWorkflowInstanceAndRedirect returns the browser to Source only when
 * IsLocalRedirectUrl accepts it, and otherwise to the current web's URL. Argument and SharePoint
 * errors go to the layouts Error.aspx page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using WorkflowTools;
using System.Xml.Serialization;

namespace WorkflowTools.Pages
{
    public class Instantiation : LayoutsPageBase
    {
        /// <summary>
        /// Defaults used when the request carries no value: Guid.Empty, item 0 and a null Source.
        /// </summary>
        protected Guid _listId = Guid.Empty;
        protected int _listItemId = 0;
        protected Guid _templateId = Guid.Empty;
        protected string _sourceUrl = null;

        protected string _instantiationData;
        public virtual string InstantiationData
        {
            get { return _instantiationData; }
            set { _instantiationData = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            // EnsureChildControls runs CreateChildControls here, before OnLoad has read the
            // request, so the fields it adds carry the default values.
            EnsureChildControls();
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            LoadFieldsFromFormPost();
            AddReflectedFields();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            AddReflectedFields();
            base.CreateChildControls();
        }

        protected void LoadFieldsFromFormPost()
        {
            // A non-empty but malformed List or TemplateId makes the Guid constructor throw
            // FormatException; an ID that does not parse leaves _listItemId at 0.
            string list = GetContextValue("List");
            if (!String.IsNullOrEmpty(list))
                _listId = new Guid(list);

            string id = GetContextValue("ID");
            int itemId = 0;
            if (!String.IsNullOrEmpty(id) && int.TryParse(id, out itemId)) 
            {
                _listItemId = itemId;
            }

            string template = GetContextValue("TemplateId");
            if (!String.IsNullOrEmpty(template))
                _templateId = new Guid(template);


            _sourceUrl = GetContextValue("Source");
        }

        protected void AddReflectedFields()
        {
            Controls.Add(AddReflectedField("List", _listId.ToString()));
            Controls.Add(AddReflectedField("ID", _listItemId.ToString()));
            Controls.Add(AddReflectedField("TemplateId", _templateId.ToString()));
            Controls.Add(AddReflectedField("Source", _sourceUrl));
        }

        protected string GetContextValue(string id)
        {
            return Forms.Utilities.GetContextValue(this, id);
        }

        protected HtmlInputHidden AddReflectedField(string id, string value)
        {
            return Forms.Utilities.AddReflectedField(this, id, value);

        }

        protected string CreateWorkflowInstance()
        {
            return Forms.Utilities.CreateWorkflowInstance(SPContext.Current.Web, _listId, _listItemId, _templateId, InstantiationData);
        }

        public delegate string UrlChange(string inUrl);

        protected void CreateWorkflowInstanceAndRedirect(UrlChange redirectTo)
        {
            try
            {
                string id = CreateWorkflowInstance();
                // A null id from the creation call means no redirect takes place and the page
                // renders normally.
                if (id != null)
                {
                    // Source is used only when IsLocalRedirectUrl accepts it; redirectTo may then
                    // rewrite the chosen URL.
                    string url = IsLocalRedirectUrl(_sourceUrl) ? _sourceUrl : SPContext.Current.Web.Url;

                    if (redirectTo != null)
                    {
                       url = redirectTo(url);
                    }
                    HttpContext.Current.Response.Redirect(url);
                }
            }
            catch (ArgumentException ae)
            {
                // Only ArgumentException and SPException are turned into an Error.aspx redirect,
                // with the message URL-encoded into ErrorText; other exceptions propagate.
                SPUtility.Redirect("Error.aspx", SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current, "ErrorText=" + SPHttpUtility.UrlKeyValueEncode(ae.Message));
            }
            catch (SPException spe)
            {
                string msg = Forms.Utilities.GetWorkflowSPExceptionMessage(spe);
                SPUtility.Redirect("Error.aspx", SPRedirectFlags.Static | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current, "ErrorText=" + SPHttpUtility.UrlKeyValueEncode(msg));
            }
        }

        /// <summary>
        /// Accepts relative URLs, and absolute http or https URLs whose host matches the request's
        /// host or the current web's host. Strings with control characters, or starting with "//",
        /// a backslash or "/" plus a backslash, are rejected because browsers read such starts as
        /// links to another host. For example, "/sites/a/Lists" is accepted and "//other/x" is not.
        /// </summary>
        private static bool IsLocalRedirectUrl(string url)
        {
            if (String.IsNullOrEmpty(url))
                return false;

            string trimmed = url.Trim();
            foreach (char ch in trimmed)
            {
                if (Char.IsControl(ch))
                    return false;
            }
            if (trimmed.Length == 0 || trimmed.StartsWith("//") || trimmed.StartsWith("\\") || trimmed.StartsWith("/\\"))
                return false;

            Uri uri;
            if (!Uri.TryCreate(trimmed, UriKind.RelativeOrAbsolute, out uri))
                return false;
            if (!uri.IsAbsoluteUri)
                return true;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return false;

            if (String.Equals(uri.Host, HttpContext.Current.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                return true;

            Uri webUri;
            return Uri.TryCreate(SPContext.Current.Web.Url, UriKind.Absolute, out webUri)
                && String.Equals(uri.Host, webUri.Host, StringComparison.OrdinalIgnoreCase);
        }
    }

}
