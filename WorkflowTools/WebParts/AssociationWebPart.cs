/*
 * Lets a user create or update a SharePoint workflow association from a form. OnLoad reads the
 * association settings from posted form fields through AssociationStatic. When an association id
 * was posted, OnLoad also loads that association's stored data. CreateChildControls and
 * OnPreRender write the settings back into hidden reflected fields so the next post carries them.
 * Subclasses collect their own data by overriding CreateAssociationDataControls,
 * GetAssociationData and PostAssociationActions. The Go button's click handler updates the
 * existing association or creates a new one, then redirects to the workflow settings page.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Text;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace WorkflowTools.WebParts
{
    [ToolboxData("<{0}:AssociationWebPart runat=server></{0}:AssociationWebPart>"),
    XmlRoot(Namespace = "AssociationWebPart"),
    Guid("79bb05d6-e6b3-4c9d-aeb5-539954696e96")]
    public class AssociationWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// These settings are filled from the form post in OnLoad and reflected back into the form
        /// on each render.
        /// </summary>
        protected Guid _listId = Guid.Empty;
        protected string _contentTypeId = null;
        protected Guid _workflowId = Guid.Empty;
        protected string _associationName = null;
        /// <summary>
        /// Guid.Empty means no existing association was posted, and btnGo_Click then takes the
        /// create path instead of the update path.
        /// </summary>
        protected Guid _associationId = Guid.Empty;
        protected Guid _taskListId = Guid.Empty;
        protected string _taskListName = null;
        protected Guid _historyListId = Guid.Empty;
        protected string _historyListName = null;
        protected bool _autoStartCreate = false;
        protected bool _autoStartChange = false;
        protected bool _manualStart = false;
        protected bool _reqMngPerm4Man = false;
        protected string _associationDescription = null;
        protected string _associationData = null;

        /// <summary>
        /// Messages gathered here are shown only when there are any, through _debugLiteral in
        /// OnPreRender.
        /// </summary>
        protected StringBuilder _debugMessages = new StringBuilder();
        private System.Web.UI.WebControls.Literal _debugLiteral = new System.Web.UI.WebControls.Literal();

        /// <summary>
        /// Stays Guid.Empty in this class. A subclass names its template by overriding
        /// WorkflowTemplateId.
        /// </summary>
        protected Guid _workflowTemplateId = Guid.Empty;

        public AssociationWebPart()
        {
            this.EnableViewState = true;
        }

        /// <summary>
        /// For workflows that just need start time and initiator, this may not be defined.
        /// For workflows that need more AssociationData could represent an arguments needed
        /// on the initialization web part. Things like emails, reminders, etc.
        /// </summary>
        [Description("The data to collect on this form"),
            Category("Association"),
            FriendlyName("Association Data"),
            Personalizable(PersonalizationScope.Shared),
            WebBrowsable(true),
            WebPartStorage(Storage.Shared)]
        public string AssociationData
        {
            get
            {
                return _associationData;
            }
            set
            {
                _associationData = value;
            }
        }

        /// <summary>
        /// Not personalized or stored, so it holds only messages from the current request.
        /// </summary>
        [WebBrowsable(false),
        Personalizable(false),
        WebPartStorage(Storage.None)]
        public StringBuilder DebugMessages
        {
            get { return _debugMessages; }
        }

        protected override void OnInit(EventArgs e)
        {
            // Building the controls in OnInit makes the Go button exist before postback events are
            // raised, so its Click handler can fire.
            this.EnsureChildControls();
            base.OnInit(e);
        }

        /// <summary>
        /// You may or may not have success getting your expected value. This allows designers to 
        /// get the item later in the construction of the page, and after OnLoad.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        protected string GetContextValue(string id)
        {
            return Forms.Utilities.GetContextValue(this, id);
        }

        /// <summary>
        /// This will load the association data, if any were cast by a post.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            string taskListGeneric = null;
            string historyListGeneric = null;

            // The generic task and history list values go into locals because this part does not
            // keep them.
            Forms.AssociationStatic.LoadFieldsFromFormPost(this,
                out _listId, out _contentTypeId, out _workflowId, out _associationName, out _associationId,
                out taskListGeneric, out _taskListId, out _taskListName,
                out historyListGeneric, out _historyListId, out _historyListName,
                out _autoStartCreate, out _autoStartChange, out _manualStart, out _reqMngPerm4Man);
            // Only an existing association has stored data, and loading it replaces any
            // personalized AssociationData value.
            if (_associationId != Guid.Empty)
            {
                // The template comes from WorkflowTemplateId, not from the posted _workflowId. The
                // same holds on the create path in btnGo_Click.
                SPWorkflowAssociation assoc = Forms.Utilities.GetWorkflowAssociation(SPContext.Current.Web, _listId, _contentTypeId, _associationId, WorkflowTemplateId);
                _associationData = assoc.AssociationData;
            }
            base.OnLoad(e);
        }

        public virtual Guid WorkflowTemplateId
        {
            get
            {
                return _workflowTemplateId;
            }
        }

        /// <summary>
        /// Override to add the inputs that GetAssociationData later reads. This runs from
        /// CreateChildControls, which OnInit calls before OnLoad.
        /// </summary>
        protected virtual void CreateAssociationDataControls()
        {
            // nothing to do by default. Should be overridden by a workflow that needs more
            // than just start time and starting user.
        }

        /// <summary>
        /// Its result always replaces _associationData in btnGo_Click, so this default null
        /// overwrites data loaded in OnLoad.
        /// </summary>
        protected virtual string GetAssociationData()
        {
            // by default there's no data to push in
            return null;
        }

        /// <summary>
        /// An override must wire its own control to btnGo_Click, or no association is saved.
        /// </summary>
        protected virtual void CreatePostControl()
        {
            System.Web.UI.WebControls.Button btUpdate = new System.Web.UI.WebControls.Button();
            btUpdate.Text = "Go";
            btUpdate.Click += new EventHandler(btnGo_Click);
            this.Controls.Add(btUpdate);
        }

        /// <summary>
        /// Runs after the association is created or updated and before the redirect.
        /// </summary>
        protected virtual void PostAssociationActions()
        {
        }

        protected override void CreateChildControls()
        {
            // Order: hidden fields first, then the subclass's data inputs, then the submit button.
            AddReflectedFields();

            CreateAssociationDataControls();

            // Create Submit Button
            CreatePostControl();

            base.CreateChildControls();
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The literal is added this late so it follows every other control in the output.
            if (DebugMessages.Length > 0)
            {
                this.Controls.Add(_debugLiteral);
                _debugLiteral.Text = DebugMessages.ToString();
            }

            // This repeats the call made in CreateChildControls. That call ran during OnInit,
            // before OnLoad had read the posted values, so this one writes the loaded values.
            AddReflectedFields();

            base.OnPreRender(e);
        }

        /// <summary>
        /// Ensure our fields are stored in the form. ViewState was not always
        /// consistent in holding onto state as desired.
        /// </summary>
        protected void AddReflectedFields()
        {
            Forms.AssociationStatic.AddReflectedFields(this,
                _workflowId, _associationName, _associationId,
                _taskListId, _taskListName,
                _historyListId, _historyListName,
                _autoStartCreate, _autoStartChange,
                _manualStart, _reqMngPerm4Man);
        }

        public void btnGo_Click(object sender, EventArgs e)
        {
            // Collected before branching so both the update and the create path save the
            // subclass's data.
            _associationData = GetAssociationData();

            SPWorkflowAssociation assoc = null;
            // A posted association id means update. Without one, a new association is built from
            // the posted list, task and history settings.
            if (_associationId != Guid.Empty)
            {
                assoc = Forms.Utilities.GetWorkflowAssociation(SPContext.Current.Web, _listId, _contentTypeId, _associationId, WorkflowTemplateId);
                Forms.Utilities.UpdateWorkflowAssocData(assoc,
                    _autoStartCreate, _autoStartChange, _manualStart, _associationDescription, _associationData,
                    SPContext.Current.Web, _listId, _contentTypeId);
            }
            else
            {
                assoc = Forms.Utilities.CreateWorkflowAssociation(SPContext.Current.Web, _listId, _contentTypeId,
                    _taskListId, _taskListName, _historyListId, _historyListName, WorkflowTemplateId, _associationName,
                    _autoStartCreate, _autoStartChange, _manualStart, _associationDescription,
                    _associationData);
            }

            PostAssociationActions();

            // Sends the browser to the settings page of the list or content type the association
            // belongs to.
            Forms.AssociationStatic.RedirectToWorkflowSettings(SPContext.Current.Web, _listId, _contentTypeId);
        }
    }
}
