using System;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using WorkflowTools.Forms;
using WorkflowTools.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace WorkflowTools.Pages
{
    /// <summary>
    /// A layouts page version of the association form. It keeps its state in hidden form fields
    /// instead of relying on ViewState.
    /// </summary>
    public class Association : LayoutsPageBase
    {
        // Mandatory Task List and History List
        protected Guid _listId = Guid.Empty;
        protected string _contentTypeId = null;
        protected Guid _workflowId = Guid.Empty;
        protected string _associationName = null;
        protected Guid _associationId = Guid.Empty;
        protected Guid _taskListId = Guid.Empty;
        protected string _taskListName = null;
        protected string _taskListGeneric = null;
        protected Guid _historyListId = Guid.Empty;
        protected string _historyListName = null;
        protected string _historyListGeneric = null;
        protected bool _autoStartCreate = false;
        protected bool _autoStartChange = false;
        protected bool _manualStart = false;
        protected bool _reqMngPerm4Man = false;
        protected string _associationDescription = null;
        protected string _associationData = null;

        /// <summary>
        /// For workflows that just need start time and initiator, this may not be defined.
        /// For workflows that need more AssociationData could represent an arguments needed
        /// on the initialization web part. Things like emails, reminders, etc.
        /// </summary>
        public virtual string AssociationData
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

        protected override void OnInit(EventArgs e)
        {
            this.EnsureChildControls();
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            AssociationStatic.LoadFieldsFromFormPost(this.Form,
                out _listId, out _contentTypeId, out _workflowId, out _associationName, out _associationId,
                out _taskListGeneric, out _taskListId, out _taskListName,
                out _historyListGeneric, out _historyListId, out _historyListName,
                out _autoStartCreate, out _autoStartChange, out _manualStart, out _reqMngPerm4Man);

            base.OnLoad(e);
            // The base OnLoad runs before the association is looked up. GetCreateAssociation can
            // create the association here, not only fetch it.
            if (_associationId != Guid.Empty)
            {
                SPWorkflowAssociation assoc = GetCreateAssociation();
                _associationData = assoc.AssociationData;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            AssociationStatic.AddReflectedFields(this.Page.Form,
                _workflowId, _associationName, _associationId,
                _taskListId, _taskListName,
                _historyListId, _historyListName,
                _autoStartCreate, _autoStartChange,
                _manualStart, _reqMngPerm4Man);

            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            AssociationStatic.AddReflectedFields(this.Page.Form,
                _workflowId, _associationName, _associationId,
                _taskListId, _taskListName,
                _historyListId, _historyListName,
                _autoStartCreate, _autoStartChange,
                _manualStart, _reqMngPerm4Man);

            base.CreateChildControls();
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
        /// Encode a string because HTML reflected fields are likely to contain SQL injection
        /// attacks in a web test. 
        /// 
        /// Additionally, use the one with the control name so no one need know how we rename fields
        /// because of the masterpage nesting.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected HtmlInputHidden AddReflectedField(string id, string value)
        {
            return Forms.Utilities.AddReflectedField(this, id, value);
        }

        /// <summary>
        /// Whenever I can, I can't help but stop using the embedded if. How about something useful like
        /// a method instead. 
        /// 
        /// Did try a generic method but the enum does not extend from anything useful.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        protected string BoolAsOn(bool val)
        {
            if (val) return "ON";
            else return "OFF";
        }

        /// <summary>
        /// Returns the matching association, creating one if none exists. Calling it therefore has
        /// a side effect.
        /// </summary>
        protected SPWorkflowAssociation GetCreateAssociation()
        {
            SPWorkflowAssociation assoc = null;
            assoc = GetAssociation();
            if (assoc == null)
            {
                assoc = CreateAssociation();
            }
            return assoc;
        }

        /// <summary>
        /// Call this for association to determine if the association exists already. Returns the found association, if it exists.
        /// </summary>
        /// <returns></returns>
        protected SPWorkflowAssociation GetAssociation()
        {
            SPWorkflowAssociation assoc = null;
            SPWeb currentWeb = SPContext.Current.Web;
            // Needs either a list id or a content type id. Otherwise this throws.
            if (!Forms.Utilities.IsValidWFAssoc(_listId, _contentTypeId))
                throw new ApplicationException("There's nothing valid to associate with.");

            if (_listId != Guid.Empty)
            {
                if (_associationId != Guid.Empty)
                {
                    assoc = currentWeb.Lists[_listId]
                        .WorkflowAssociations[_associationId];
                }
                else
                {
                    // Without an association id, the first association built from the same
                    // template is used.
                    foreach (SPWorkflowAssociation wfAssoc
                        in currentWeb.Lists[_listId].WorkflowAssociations)
                    {
                        if (wfAssoc.BaseTemplate.Id == _workflowId)
                        {
                            return wfAssoc;
                        }
                    }
                    return null;
                }
            }
            else
            {
                SPContentType associatedCT = currentWeb.ContentTypes[new SPContentTypeId(_contentTypeId)];
                if (_associationId != Guid.Empty)
                {
                    assoc = associatedCT.WorkflowAssociations[_associationId];
                }
                else
                {
                    foreach (SPWorkflowAssociation wfAssoc
                        in associatedCT.WorkflowAssociations)
                    {
                        if (wfAssoc.BaseTemplate.Id == _workflowId)
                        {
                            return wfAssoc;
                        }
                    }
                    return null;
                }
            }
            return assoc;
        }

        protected SPWorkflowAssociation CreateAssociation()
        {
            SPWeb currentWeb = SPContext.Current.Web;
            // Only a request that carries this web's form digest, as the page's own post does, may
            // change the web: a page of another site can't read the digest to send it.
            if (!SPUtility.ValidateFormDigest())
                throw new SPException("The security validation for this page is invalid.");
            currentWeb.AllowUnsafeUpdates = true;
            return Forms.Utilities.CreateWorkflowAssociation(currentWeb, _listId, _contentTypeId,
                _taskListId, _taskListName, _historyListId, _historyListName,
                _workflowId, _associationName, _autoStartCreate, _autoStartChange, _manualStart,
                _associationDescription, AssociationData);
        }

        public void RedirectToWorkflowSettings(SPWeb web)
        {
            string redir = null;

            if (_listId != Guid.Empty)
            {
                // The list id is wrapped in encoded braces, giving List=%7B...%7D.
                redir = web.Url + "/_layouts/WrkSetng.aspx?List=%7B" + SPHttpUtility.UrlKeyValueEncode(_listId.ToString()) + "%7D";
            }
            else
            {
                redir = web.Url + "/_layouts/WrkSetng.aspx?ctype=" + _contentTypeId;

            }
            try
            {
                // Response.Redirect ends the response by throwing ThreadAbortException. It is
                // caught here so the redirect goes ahead without the exception reaching the
                // caller.
                System.Web.HttpContext.Current.Response.Redirect(redir);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Do Nothing. This is the failure we anticipate the way we 
                // use Response.Redirect is fails with what appears an unhandled
                // exception. It is nothing and you can safely ignore it.
            }
        }

    }
}
