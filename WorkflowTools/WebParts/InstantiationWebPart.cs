using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint.Workflow;
using WorkflowTools.Forms;


namespace WorkflowTools.WebParts
{
    /// <summary>
    /// Summary description for Instantiation WebPart class,
    /// which produces a web part for manually starting a workflow with optional instantiation data.  
    /// </summary>
    [Guid("100133b7-5a45-44b3-9b8e-c2478d530e05"),
    XmlRoot(Namespace = "http://schemas.prirevo.com/WorkflowTools"),
    ToolboxData("<{0}:InstantiationWebPart></{0}:InstantiationWebPart>")]
    public class InstantiationWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        protected Guid _listId = Guid.Empty;
        protected int _listItemId = 0;
        protected Guid _templateId = Guid.Empty;
        protected string _sourceUrl = null;

        /// <summary>
        /// Public property -- saved independently
        /// </summary>
        protected string _instantiationData = null;

        [Personalizable(PersonalizationScope.Shared),
            WebPartStorage(Storage.Shared),
            FriendlyName("Instantiation Data"),
            Description("The information necessary to generate the instantiation data"),
            Category("Instantiation"),
            Browsable(true)]
        public string InstantiationData
        {
            get { return _instantiationData; }
            set { _instantiationData = value; }
        }


        private Literal _debugLiteral = new Literal();

        protected StringBuilder _debugMessages = new StringBuilder();

        [Personalizable(false),
        WebPartStorage(Storage.None), Browsable(false)]
        public StringBuilder DebugMessages
        {
            get
            {
                return _debugMessages;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // Need to reconstruct the hidden fields here ... ASP.Net is a bit squirrely on page postback, hidden fields
            // created here are available during OnPreRender but not during OnLoad.  The Controls.Clear call in OnLoad removes
            // dynamically created hidden fields before OnPreRender.
            AddReflectedFields();

            base.OnInit(e);
        }


        protected override void OnLoad(EventArgs e)
        {
            String temp = GetContextValue("List");

            if (!String.IsNullOrEmpty(temp))
                _listId = new Guid(temp);

            String id = GetContextValue("ID");

            Int32 itemId = 0;
            if (!String.IsNullOrEmpty(id) && Int32.TryParse(id, out itemId))
            {
                _listItemId = itemId;
            }

            temp = GetContextValue("TemplateId");

            if (!String.IsNullOrEmpty(temp))
                _templateId = new Guid(temp);

            _sourceUrl = GetContextValue("Source");

            base.OnLoad(e);
        }


        /// <summary>
        /// Default metholod for displaying controls to open an Instantiation Data Form
        /// </summary>
        protected virtual void CreateInstantiationDataControls()
        {
        }


        /// <summary>
        /// Default method for returning the Instantiation Data
        /// </summary>
        protected virtual string GetInstantiationData()
        {
            return null;
        }


        /// <summary>
        /// Default method for providing a "go" button.
        /// </summary>
        protected virtual void CreatePostControl()
        {
            Button btn = new Button();
            btn.Text = "Go";
            btn.Click += new EventHandler(btnGo_Click);

            Controls.Add(btn);
        }


        /// <summary>
        /// Default method for providing post-instantiation actions.
        /// </summary>
        protected virtual void PostInstantiationActions()
        {
        }


        protected override void CreateChildControls()
        {
            CreateInstantiationDataControls();
            CreatePostControl();

            base.CreateChildControls();
        }


        protected override void OnPreRender(EventArgs e)
        {
            if (DebugMessages.Length > 0)
            {
                Controls.Add(_debugLiteral);

                _debugLiteral.Text = DebugMessages.ToString();
            }

            // add back the reflected fields
            AddReflectedFields();

            base.OnPreRender(e);
        }

        /// <summary>
        /// return the value of the context value specified or an empty string
        /// </summary>
        /// <param name="id">The "Key" of the KeyValuePair in the QueryString</param>
        /// <returns>string</returns>
        protected String GetContextValue(String id)
        {
            return Forms.Utilities.GetContextValue(this, id);
        }


        /// <summary>
        /// Add value to the collection of reflected values -- redisplayed on a postback
        /// </summary>
        /// <param name="id">The name of the value</param>
        /// <param name="value">The Current form value for the supplied id</param>
        /// <returns>HtmlInputHidden</returns>
        protected HtmlInputHidden AddReflectedField(String id, String value)
        {
            return Forms.Utilities.AddReflectedField(this, id, value);
        }


        /// <summary>
        /// Add all "back" reflected fields
        /// </summary>
        protected void AddReflectedFields()
        {
            Controls.Add(AddReflectedField("List", _listId.ToString()));
            Controls.Add(AddReflectedField("ID", _listItemId.ToString()));
            Controls.Add(AddReflectedField("TemplateId", _templateId.ToString()));
            Controls.Add(AddReflectedField("Source", _sourceUrl));
        }


        /// <summary>
        /// Go Button's Event Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void btnGo_Click(object sender, EventArgs e)
        {
            CreateInstantiation();
        }


        /// <summary>
        /// Instantiate the Workflow with the Instantiation Data
        /// </summary>
        public virtual void CreateInstantiation()
        {
            SPWeb contextWeb = SPControl.GetContextWeb(HttpContext.Current);
            SPSite site = null;
            SPWeb web = null;

            try
            {
                site = new SPSite(contextWeb.Url);
                site.AllowUnsafeUpdates = true;

                web = site.OpenWeb();
                web.AllowUnsafeUpdates = true;

                SPList list = web.Lists[_listId];
                SPListItem item = list.GetItemById(_listItemId);
                SPWorkflowAssociation assoc = list.WorkflowAssociations[_templateId];

                site.WorkflowManager.StartWorkflow(item, assoc, GetInstantiationData());
            }

            catch (ArgumentException ae)
            {
                SPUtility.Redirect("Error.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage,
                        HttpContext.Current, "ErrorText=" + SPHttpUtility.UrlKeyValueEncode(ae.Message));
            }

            catch (SPException spe)
            {
                String msg;

                // workflow already running
                if (spe.ErrorCode == Forms.Utilities.ErrorWorkflowAlreadyRunning)
                    msg = SPResource.GetString("WorkflowFailedAlreadyRunningMessage");

                // list version mismatch
                else if (spe.ErrorCode == Forms.Utilities.ErrorVersionMismatch)
                    msg = SPResource.GetString("ListVersionMismatch");

                // validation failed
                else if (spe.ErrorCode == Forms.Utilities.ErrorAsyncStartFailed)
                    msg = spe.Message;

                else
                    msg = SPResource.GetString("WorkflowFailedStartMessage");

                SPUtility.Redirect("Error.aspx", SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage,
                        HttpContext.Current, "ErrorText=" + SPHttpUtility.UrlKeyValueEncode(msg));
            }

            finally
            {
                if (web != null)
                {
                    web.Close();
                    web.Dispose();
                }

                if (site != null)
                {
                    site.Close();
                    site.Dispose();
                }
            }

            // post instantiation processing
            PostInstantiationActions();

            SPUtility.Redirect(_sourceUrl, SPRedirectFlags.CheckUrl, HttpContext.Current);
        }
    }
}
