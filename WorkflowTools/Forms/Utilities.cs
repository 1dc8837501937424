using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web;

using WorkflowTools.Forms;

namespace WorkflowTools.Forms
{
    /// <summary>
    /// Form, association and workflow start helpers, exposed only as static members.
    /// </summary>
    public class Utilities
    {
        private Utilities() { }  // No one should be creating this library

        /// <summary>
        /// SharePoint error codes that GetWorkflowSPExceptionMessage maps to user messages.
        /// </summary>
        internal const int ErrorWorkflowAlreadyRunning = -2130575205;
        internal const int ErrorVersionMismatch = -2130575339;
        internal const int ErrorAsyncStartFailed = -2130575338;

        //
        // Get a value from the form.  We can go one of two ways - if the intent of the page is to 
        // be a standalone ASP.NET application with the Level 900 stuff on the server side, then we have
        // to get the value from the form (we must do it this way). Otherwise, we can use the "backup"
        // as specified by the developer.
        //
        public static string GetContextValue(Control ctrl, string id)
        {
            // Request.Params covers the query string, form, cookies and server variables. The
            // hidden control is used only when none of them has a non-empty value. The cast throws
            // if a control with this id exists but is not an HtmlInputHidden.
            string value = HttpContext.Current.Request.Params[id];

            if (String.IsNullOrEmpty(value))
            {
                HtmlInputHidden hidden = (HtmlInputHidden)ctrl.FindControl(id);
                if (hidden != null)
                    return hidden.Value;
            }
            return value;
        }

        /// <summary>
        /// Returns the existing hidden field with this id, or a new one; the caller adds it to the
        /// page. Name is set alongside ID so the posted key is exactly id.
        /// </summary>
        public static HtmlInputHidden AddReflectedField(Control ctrl, string id, string value)
        {
            HtmlInputHidden hidden = null;

            hidden = (HtmlInputHidden)ctrl.FindControl(id);
            if (hidden == null)
                hidden = new HtmlInputHidden();

            hidden.ID = id;
            hidden.Name = id;
            hidden.Value = value;

            return hidden;
        }

        /// <summary>
        /// Opens a separate SPSite and SPWeb from the URL, so disposing them in finally leaves the
        /// caller's web untouched. The association is looked up on the list first and then on the
        /// item's content type, keyed by templateId. Returns the started workflow's instance id.
        /// </summary>
        public static string CreateWorkflowInstance(SPWeb thisWeb, 
                                            Guid listId, 
                                            int listItemId, 
                                            Guid templateId, 
                                            string instanceData)
        {
            SPSite webCollection = null;
            SPWeb webSite = null;
            string instanceId = null;

            try
            {
                // Open our own site and web for this call, with unsafe updates allowed.
                webCollection = new SPSite(thisWeb.Url);
                webCollection.AllowUnsafeUpdates = true;
                webSite = webCollection.OpenWeb();
                webSite.AllowUnsafeUpdates = true;

                SPList list = webSite.Lists[listId];

                SPListItem item = list.GetItemById(listItemId);
                SPWorkflowAssociation assoc = list.WorkflowAssociations[templateId];

                if (assoc == null)
                {   // Not associated with the list itself, so look at the item's content type
                    assoc = item.ContentType.WorkflowAssociations[templateId];
                }

                instanceId = webCollection.WorkflowManager.StartWorkflow(item, assoc, instanceData).InstanceId.ToString();
            }
            catch (Exception)
            {
                // Rethrows unchanged so the calling form can tell a start failure apart from its
                // own dialog errors.
                throw;  // We have to throw this all the way up to the calling forms class so we can differentiate it
                        //  from a modal dialog box popup error. Sorry.
            }
            finally
            {
                if (webSite != null)
                {
                    webSite.Close();
                    webSite.Dispose();
                }

                if (webCollection != null)
                {
                    webCollection.Close();
                    webCollection.Dispose();
                }
            }

            return instanceId;
        }

        /// <summary>
        /// Unknown codes fall back to the generic start-failure text; only an asynchronous start
        /// failure shows the exception's own message.
        /// </summary>
        public static string GetWorkflowSPExceptionMessage(SPException excpt)
        {
            string message;

            if (excpt.ErrorCode == ErrorWorkflowAlreadyRunning)
                message = SPResource.GetString("WorkflowFailedAlreadyRunningMessage");
            else if (excpt.ErrorCode == ErrorVersionMismatch)
                message = SPResource.GetString("ListVersionMismatch");
            else if (excpt.ErrorCode == ErrorAsyncStartFailed)
                message = excpt.Message;
            else
                message = SPResource.GetString("WorkflowFailedStartMessage");

            return message;
        }

        #region Utility routines copied from Microsoft.SharePoint.WorkflowService.WorkflowActivationServices

        //
        //  These are copied from .../wpresources/Microsoft.SharePoint.WorkflowService.WorkflowActivationServices
        //
        //  They are duplicated to avoid having to get into Level 900 development as best as possible.
        //
        public static SPList GetCreateWorkflowTaskList(SPWeb web, Guid listGuid, string name, string description)
        {
            // Guid.Empty means no existing list was chosen, so a new one is created under the
            // given name.
            if (listGuid != Guid.Empty)
            {
                return web.Lists[listGuid];
            }
            else
            {
                return CreateWorkflowTaskList(web, name, description);
            }
        }

        public static SPList CreateWorkflowTaskList(SPWeb web, string name, string description)
        {
            // Lists.Add returns the new list's Guid, which is then used to fetch the list itself.
            SPList list = web.Lists[web.Lists.Add(name, description, SPListTemplateType.Tasks)];
            return list;
        }

        public static SPList GetCreateWorkflowHistoryList(SPWeb web, Guid listGuid, string name, string description)
        {
            if (listGuid != Guid.Empty)
            {
                return web.Lists[listGuid];
            }
            else
            {
                return CreateWorkflowHistoryList(web, name, description);
            }
        }

        public static SPList CreateWorkflowHistoryList(SPWeb web, string name, string description)
        {
            SPList list = web.Lists[web.Lists.Add(name, description, SPListTemplateType.WorkflowHistory)];
            return list;
        }

        /// <summary>
        /// Looks for an existing association before creating one, so posting the form again does
        /// not add a duplicate.
        /// </summary>
        public static SPWorkflowAssociation GetCreateWorkflowAssociation(Guid listId, 
            string contentTypeId, 
            Guid taskListId, 
            string taskListName,
            Guid historyListId, 
            string historyListName, 
            Guid workflowTemplateId, string associationName, 
            bool autoStartCreate, 
            bool autoStartChange, 
            bool manualStart,
            string associationDescription,
            string associationData,
            Guid associationId)
        {
            SPWorkflowAssociation assoc = null;

            SPWeb thisWeb = SPContext.Current.Web;

            // Use the existing association if there is one
            assoc = GetWorkflowAssociation(thisWeb, listId, contentTypeId, associationId, workflowTemplateId);

            if (assoc == null)
            {
                assoc = CreateWorkflowAssociation(thisWeb, listId, contentTypeId, taskListId, taskListName,
                                    historyListId, historyListName,
                                    workflowTemplateId, associationName, autoStartCreate, autoStartChange, manualStart,
                                    associationDescription,
                                    associationData);
            }

            return assoc;
        }

        public static SPWorkflowAssociation GetWorkflowAssociation(SPWeb web, Guid _listId, string _contentTypeId, Guid _associationId, Guid workflowTemplateId)
        {
            SPWorkflowAssociation assoc = null;

            bool _isValidWFAssoc = IsValidWFAssoc(_listId, _contentTypeId);

            // Neither a list id nor a content type id was given.
            if (!_isValidWFAssoc)
                throw new ApplicationException("There's nothing valid to associate with.");

            // When both a list id and a content type id are set, the list wins here.
            if (_listId != Guid.Empty)
            {   // This is the case where it's assoicated with a list
                if (_associationId != Guid.Empty)
                {   // Even though we had a list ID, the association ID was given - so use that
                    assoc = web.Lists[_listId].WorkflowAssociations[_associationId];
                }
                else
                {   // If we get here, we have a list, but no association ID.

                    // This check is added so we don't blindly add an existing association.  That tended
                    //   to happen when a workflow administrator would rename and save a workflow association;
                    //   renames don't pass the Guid of the existing association when submitting the form...
                    foreach (SPWorkflowAssociation existingAssoc in web.Lists[_listId].WorkflowAssociations)
                    {
                        // Returns the first association built on this template. If several share
                        // the template, which one comes back depends on collection order.
                        if (existingAssoc.BaseTemplate.Id == workflowTemplateId)
                        {
                            return existingAssoc;
                        }
                    }

                    // We couldn't find the specific association by talking to the list directly.
                    return null;
                }
            }
            else
            {   // Since we don't have a list, let's try the content type
                SPContentType contentType = web.ContentTypes[new SPContentTypeId(_contentTypeId)];
                if (_associationId != Guid.Empty)
                {   // The association ID was given - so use that
                    assoc = contentType.WorkflowAssociations[_associationId];
                }
                else
                {   // If we get here, we have a content type, but no association ID.

                    // This check is added so we don't blindly add an existing association.  That tended
                    //   to happen when a workflow administrator would rename and save a workflow association;
                    //   renames don't pass the Guid of the existing association when submitting the form...
                    foreach (SPWorkflowAssociation existingAssoc in contentType.WorkflowAssociations)
                    {
                        if (existingAssoc.BaseTemplate.Id == workflowTemplateId)
                        {
                            return existingAssoc;
                        }
                    }

                    // We couldn't find the specific association on the content type.
                    return null;
                }
            }

            return assoc;
        }

        /// <summary>
        /// A site content type association takes list names rather than SPList objects, so no task
        /// or history list is created on this path.
        /// </summary>
        public static SPWorkflowAssociation CreateWorkflowAssociation(SPWeb web, SPWorkflowTemplate template, SPContentType contentType, 
                                                                              string taskListName, string historyListName, 
                                                                              string associationName, string associationDescription, 
                                                                              string associationData, bool autoStartCreate, bool autoStartChange, bool manualStart)
        {
            SPWorkflowAssociation siteAssoc = SPWorkflowAssociation.CreateSiteContentTypeAssociation(template, associationName, taskListName, historyListName);
            SetWorkflowAssocData(siteAssoc, autoStartCreate, autoStartChange, manualStart, associationDescription, associationData);
            contentType.AddWorkflowAssociation(siteAssoc);

            return siteAssoc;
        }

        public static SPWorkflowAssociation CreateWorkflowAssociation(SPWeb web, SPWorkflowTemplate template, SPList list,
                                                                              SPList taskList, SPList historyList,
                                                                              string associationName, string associationDescription, string associationData, 
                                                                              bool autoStartCreate, bool autoStartChange, bool manualStart)
        {
            SPWorkflowAssociation assoc = SPWorkflowAssociation.CreateListContentTypeAssociation(template, associationName, taskList, historyList);
            SetWorkflowAssocData(assoc, autoStartCreate, autoStartChange, manualStart, associationDescription, associationData);
            list.AddWorkflowAssociation(assoc);

            return assoc;
        }

        public static void SetWorkflowAssocData(SPWorkflowAssociation assoc, bool autoStartCreate, bool autoStartChange, bool manualStart,
                                          string associationDescription, string associationData)
        {
            assoc.AutoStartCreate = autoStartCreate;
            assoc.AutoStartChange = autoStartChange;
            assoc.AllowManual = manualStart;
            assoc.Description = associationDescription;
            assoc.AssociationData = associationData;
        }

        /// <summary>
        /// Changes the properties and then saves them through the list or content type that owns
        /// the association; the list wins when listId is set.
        /// </summary>
        public static void UpdateWorkflowAssocData(SPWorkflowAssociation assoc, bool autoStartCreate, bool autoStartChange, bool manualStart,
                                          string associationDescription, string associationData, SPWeb web, Guid listId, string contentTypeId)
        {
            SetWorkflowAssocData(assoc, autoStartCreate, autoStartChange, manualStart, associationDescription, associationData);

            if (listId != Guid.Empty)
            {
                SPList list = web.Lists[listId];
                list.UpdateWorkflowAssociation(assoc);
            }
            else
            {
                SPContentType contentType = web.ContentTypes[new SPContentTypeId(contentTypeId)];
                contentType.UpdateWorkflowAssociation(assoc);
            }
        }

        public static SPWorkflowAssociation CreateWorkflowAssociation(
            SPWeb web, Guid listId, string contentTypeId, 
            Guid taskListId, string taskListName,
            Guid historyListId, string historyListName,             
            Guid workflowTemplateId, string associationName, 
            bool autoStartCreate, bool autoStartChange, bool manualStart,
            string associationDescription, string associationData)
        {
            bool _isValidWFAssoc = IsValidWFAssoc(listId, contentTypeId);

            if (!_isValidWFAssoc)
                throw new ApplicationException("Either the listID or the contentID must not be empty");

            SPContentType contentType = null;
            SPList taskList = null;
            SPList historyList = null;
            SPWorkflowAssociation assoc = null;
            SPWorkflowTemplate template = null;

            template = web.WorkflowTemplates[workflowTemplateId];

            // As in GetWorkflowAssociation, a list id takes precedence over a content type id, so
            // the association is made where it is looked up.
            if (listId == Guid.Empty)
            {
                contentType = web.ContentTypes[new SPContentTypeId(contentTypeId)];
                assoc = CreateWorkflowAssociation(web, template, contentType, taskListName, historyListName, associationName, associationDescription, associationData, autoStartCreate, autoStartChange, manualStart);
            }
            else {
                // The task and history lists must exist before the list association is built; they
                // are created when their ids are Guid.Empty.
                taskList = GetCreateWorkflowTaskList(web, taskListId, taskListName, "Task list for " + associationName);
                historyList = GetCreateWorkflowHistoryList(web, historyListId, historyListName, "History list for " + associationName);
                SPList list = web.Lists[listId];
                assoc = CreateWorkflowAssociation(web, template, list, taskList, historyList, associationName, associationDescription, associationData, autoStartCreate, autoStartChange, manualStart);
            }

            return assoc;
        }

        /// <summary>
        /// False only when both the list id and the content type id are empty.
        /// </summary>
        public static bool IsValidWFAssoc(Guid listId, string contentTypeId)
        {
            if ((listId == Guid.Empty) && (String.IsNullOrEmpty(contentTypeId)))
                return false;
            return true;
        }
        #endregion
    }
}
