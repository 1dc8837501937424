/*
 * Carries the settings of a workflow association across page posts and then turns them into an
 * association. AddReflectedFields writes each setting into a hidden input whose ID and name come
 * from the constants below. On the next post, LoadFieldsFromFormPost reads each setting back into
 * out parameters, checking the request parameters first and then a hidden control with the same
 * ID. CreateAssociation then needs the current SPContext web and a valid form digest before it
 * writes. RedirectToWorkflowSettings sends the browser to the workflow settings page for the list
 * or content type.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;

namespace WorkflowTools.Forms
{
    /// <summary>
    /// Only has static members, so every value passes through parameters and the form post rather
    /// than through shared state.
    /// </summary>
    public class AssociationStatic
    {
        #region Constants used in ASPX pages for common values not found in the actual Association form

        /// <summary>
        /// AddReflectedFields does not write these two keys, so they come only from the request or
        /// from hidden controls with these IDs that the page supplies.
        /// </summary>
        public const string cnstFormPostList = "List";
        public const string cnstFormPostContentType = "ctype";

        #endregion

        #region Constants for form field names

        /// <summary>
        /// Each constant is both the control ID and the posted field name, which is how
        /// AddReflectedField and GetContextValue find the same value again; renaming one side
        /// breaks the round trip.
        /// </summary>
        public const string cnstFormPostWorkflowTemplate = "WorkflowDefinition";
        public const string cnstFormPostAssociationName = "WorkflowName";
        public const string cnstFormPostExistingAssociation = "GuidAssoc";

        public const string cnstFormPostTaskListId = "TaskListID";
        public const string cnstFormPostTaskListName = "TaskListName";
        /// <summary>
        /// This key holds a single value that can be either a name or a Guid; it is read only when
        /// neither TaskListID nor TaskListName carries a value.
        /// </summary>
        public const string cnstFormPostTaskListGeneric = "TaskList";

        public const string cnstFormPostHistoryListId = "HistoryListId";
        public const string cnstFormPostHistoryListName = "HistoryListName";
        public const string cnstFormPostHistoryListGeneric = "HistoryList";

        public const string cnstFormPostAutoStartCreate = "AutoStartCreate";
        public const string cnstFormPostAutoStartChange = "AutoStartChange";
        public const string cnstFormPostManualStart = "AllowManual";
        public const string cnstFormPostManualStartPerm = "ManualPermManageListRequired";

        #endregion
        
        /// <summary>
        /// Each call to AddReflectedField reuses an existing hidden control with that ID or creates
        /// a new one, sets its ID, Name and Value, and the result is then added to parent. Guids
        /// are written as strings that LoadFieldsFromFormPost can parse back.
        /// </summary>
        public static void AddReflectedFields(Control parent,
            Guid workflowId, 
            string associationName, 
            Guid associationId, 
            Guid taskListId,
            string taskListName, 
            Guid historyListId,
            string historyListName, 
            bool autoStartCreate,
            bool autoStartChange, 
            bool manualStart,
            bool reqMngPerm4Man)
        {
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostWorkflowTemplate, workflowId.ToString()));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostAssociationName, associationName));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostExistingAssociation, associationId.ToString()));

            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostTaskListId, taskListId.ToString()));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostTaskListName, taskListName));

            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostHistoryListId, historyListId.ToString()));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostHistoryListName, historyListName));

            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostAutoStartCreate, WorkflowTools.Utilities.BoolAsOn(autoStartCreate)));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostAutoStartChange, WorkflowTools.Utilities.BoolAsOn(autoStartChange)));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostManualStart, WorkflowTools.Utilities.BoolAsOn(manualStart)));
            parent.Controls.Add(Utilities.AddReflectedField(parent, cnstFormPostManualStartPerm, WorkflowTools.Utilities.BoolAsOn(reqMngPerm4Man)));
        }

        /// <summary>
        /// Each section that parses a Guid is wrapped so that a bad value surfaces as an
        /// ApplicationException naming that section, with the original exception as its inner
        /// exception.
        /// </summary>
        public static void LoadFieldsFromFormPost(Control parent,
           out Guid _listId,
           out string _contentTypeId,
           out Guid _workflowId,
           out string _associationName,
           out Guid _associationId,
           out string _taskListGeneric,
           out Guid _taskListId,
           out string _taskListName,
           out string _historyListGeneric,
           out Guid _historyListId,
           out string _historyListName,
           out bool _autoStartCreate,
           out bool _autoStartChange,
           out bool _manualStart,
           out bool _reqMngPerm4Man)
        {
            // These defaults are what a caller gets for any field that is absent or empty in the
            // post.
            _listId = Guid.Empty;
            _contentTypeId = null;
            _workflowId = Guid.Empty;
            _associationName = null;
            _associationId = Guid.Empty;
            _taskListGeneric = null;
            _taskListId = Guid.Empty;
            _taskListName = null;
            _historyListGeneric = null;
            _historyListId = Guid.Empty;
            _historyListName = null;

            _autoStartCreate = false;
            _autoStartChange = false;
            _manualStart = false;
            _reqMngPerm4Man = false;

            // For example, List=abc makes the Guid constructor throw a FormatException, which is
            // rethrown as "Exception getting List".
            string _listIdStr = Utilities.GetContextValue(parent, cnstFormPostList);
            try
            {
                if (!String.IsNullOrEmpty(_listIdStr))
                    _listId = new Guid(_listIdStr);
            }
            catch (Exception excpt)
            {
                throw new ApplicationException("Exception getting List",excpt);
            }

            // Taken as is without validation; whether it is empty also decides how the generic
            // task and history values are read below.
            _contentTypeId = Utilities.GetContextValue(parent, cnstFormPostContentType);

            try
            {
                string _workflowIdStr = Utilities.GetContextValue(parent, cnstFormPostWorkflowTemplate);
                if (!String.IsNullOrEmpty(_workflowIdStr))
                    _workflowId = new Guid(_workflowIdStr);
            }
            catch (Exception excpt)
            {
                throw new ApplicationException("Exception getting workflow template id", excpt);
            }

            try
            {
                _associationName = Utilities.GetContextValue(parent, cnstFormPostAssociationName);

                string _associationIdStr = Utilities.GetContextValue(parent, cnstFormPostExistingAssociation);
                if (!String.IsNullOrEmpty(_associationIdStr))
                    _associationId = new Guid(_associationIdStr);
            }
            catch (Exception excpt)
            {
                throw new ApplicationException("Exception getting workflow name and association name", excpt);
            }

            try
            {
                _taskListGeneric = Utilities.GetContextValue(parent, cnstFormPostTaskListGeneric);

                string _taskListIdStr = Utilities.GetContextValue(parent, cnstFormPostTaskListId);
                Guid _taskListIdTemp = Guid.Empty;
                if (!String.IsNullOrEmpty(_taskListIdStr))
                    _taskListIdTemp = new Guid(_taskListIdStr);

                string _taskListNameTemp = Utilities.GetContextValue(parent, cnstFormPostTaskListName);

                // An explicit ID or name takes precedence over the generic field, and both are
                // copied together, so an ID with no name leaves the name as whatever
                // GetContextValue returned.
                if ((_taskListIdTemp != Guid.Empty) || (!String.IsNullOrEmpty(_taskListNameTemp)))
                {
                    _taskListId = _taskListIdTemp;
                    _taskListName = _taskListNameTemp;
                }
                else
                {   // Content types take the name as is; for lists a leading 'z' marks a name, otherwise it's an ID
                    // This reads the same key that was already stored in _taskListGeneric above.
                    // For example, with no content type "zTasks" becomes the name "Tasks", while
                    // with a content type it stays "zTasks". Any other value must parse as a Guid,
                    // or the exception "processing task list" is thrown.
                    string _taskListGenericStr = Utilities.GetContextValue(parent, cnstFormPostTaskListGeneric);
                    if (!String.IsNullOrEmpty(_taskListGenericStr))
                    {
                        // Indexing [0] is reached only after the IsNullOrEmpty check, so the
                        // string has at least one character here.
                        if (!String.IsNullOrEmpty(_contentTypeId))
                            _taskListName = _taskListGenericStr;
                        else if (_taskListGenericStr[0] == 'z')
                            _taskListName = _taskListGenericStr.Substring(1);
                        else
                            _taskListId = new Guid(_taskListGenericStr);
                    }
                }
            }
            catch (Exception excpt)
            {
                throw new ApplicationException("Exception processing task list", excpt);
            }

            // Follows the same rules as the task list section: the explicit ID or name first, then
            // the generic value with its 'z' prefix for lists.
            try
            {
                _historyListGeneric = Utilities.GetContextValue(parent, cnstFormPostHistoryListGeneric);

                string _historyListIdStr = Utilities.GetContextValue(parent, cnstFormPostHistoryListId);
                Guid _historyListIdTemp = Guid.Empty;
                if (!String.IsNullOrEmpty(_historyListIdStr))
                    _historyListIdTemp = new Guid(_historyListIdStr);

                string _historyListNameTemp = Utilities.GetContextValue(parent, cnstFormPostHistoryListName);

                if ((_historyListIdTemp != Guid.Empty) || (!String.IsNullOrEmpty(_historyListNameTemp)))
                {
                    _historyListId = _historyListIdTemp;
                    _historyListName = _historyListNameTemp;
                }
                else
                {   // Content types take the name as is; for lists a leading 'z' marks a name, otherwise it's an ID
                    string _historyListGenericStr = Utilities.GetContextValue(parent, cnstFormPostHistoryListGeneric);
                    if (!String.IsNullOrEmpty(_historyListGenericStr))
                    {
                        if (!String.IsNullOrEmpty(_contentTypeId))
                            _historyListName = _historyListGenericStr;
                        else if (_historyListGenericStr[0] == 'z')
                            _historyListName = _historyListGenericStr.Substring(1);
                        else
                            _historyListId = new Guid(_historyListGenericStr);
                    }
                }
            }
            catch (Exception excpt)
            {
                throw new ApplicationException("Exception processing history list", excpt);
            }

            // A flag is true only when the value is exactly "ON", compared with case sensitivity;
            // "on", "true" or a missing field all give false.
            if (Utilities.GetContextValue(parent, cnstFormPostAutoStartCreate) == "ON")
                _autoStartCreate = true;
            else
                _autoStartCreate = false;

            if (Utilities.GetContextValue(parent, cnstFormPostAutoStartChange) == "ON")
                _autoStartChange = true;
            else
                _autoStartChange = false;

            if (Utilities.GetContextValue(parent, cnstFormPostManualStart) == "ON")
                _manualStart = true;
            else
                _manualStart = false;

            if (Utilities.GetContextValue(parent, cnstFormPostManualStartPerm) == "ON")
                _reqMngPerm4Man = true;
            else
                _reqMngPerm4Man = false;

        }
        
        /// <summary>
        /// Delegates to Utilities.CreateWorkflowAssociation. That method throws if both _listId and
        /// _contentTypeId are empty and prefers the list when both are set. On the list path it
        /// creates task and history lists when their IDs are Guid.Empty, using the given names.
        /// </summary>
        public static SPWorkflowAssociation CreateAssociation(Guid _listId,
            string _contentTypeId, 
            Guid _taskListId, 
            string _taskListName, 
            Guid _historyListId,
            string _historyListName, 
            Guid _workflowTemplateId, 
            string _associationName, 
            bool _autoStartCreate,
            bool _autoStartChange,
            bool _manualStart, 
            string _associationDescription, 
            string _associationData)
        {
            SPWeb thisWeb = SPContext.Current.Web;
            
            // Lets SharePoint accept writes to this web from the current request, once it carries
            // this web's form digest.
            if (!SPUtility.ValidateFormDigest())
                throw new SPException("The security validation for this page is invalid.");
            // This is reached only after the digest check passes, so a post without a valid digest
            // never gets to the write below.
            thisWeb.AllowUnsafeUpdates = true;
            return Utilities.CreateWorkflowAssociation(
                thisWeb,
                _listId,
                _contentTypeId,
                _taskListId,
                _taskListName,
                _historyListId,
                _historyListName,
                _workflowTemplateId,
                _associationName,
                _autoStartCreate,
                _autoStartChange,
                _manualStart,
                _associationDescription,
                _associationData);
        }

        /// <summary>
        /// A non-empty listId wins over contentTypeId. When both are empty the URL ends in "ctype="
        /// with no value.
        /// </summary>
        public static void RedirectToWorkflowSettings(SPWeb web, Guid listId, string contentTypeId)
        {
            string URL = null;

            if (listId != Guid.Empty)
            {
                // %7B and %7D are the URL-encoded braces placed around the list Guid.
                URL = web.Url + "/_layouts/WrkSetng.aspx?List=%7B" + SPHttpUtility.UrlKeyValueEncode(listId.ToString()) + "%7D";
            }
            else
            {
                // contentTypeId is appended without encoding, unlike the list Guid above.
                URL = web.Url + "/_layouts/WrkSetng.aspx?ctype=" + contentTypeId;
            }

            try
            {
                // Response.Redirect with a single argument ends the response by aborting the
                // thread, which raises ThreadAbortException. The empty catch stops that exception
                // from being handled as an error here, though the runtime raises it again when the
                // catch block ends.
                HttpContext.Current.Response.Redirect(URL);
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
        }
    }
}
