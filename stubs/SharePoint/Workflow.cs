// Stand-in for SharePoint's workflow object model (Microsoft.SharePoint.Workflow): associations,
// templates registered with their workflow class, and a manager that runs a workflow through the
// workflow-engine stand-in (System.Workflow.Runtime) and hands task changes to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Microsoft.SharePoint.WorkflowActions;

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowHistoryEventType
    {
        None, WorkflowStarted, WorkflowCompleted, WorkflowCancelled, WorkflowDeleted, TaskCreated,
        TaskCompleted, TaskModified, TaskRolledBack, TaskDeleted, WorkflowError, WorkflowComment
    }

    public class SPWorkflowTemplate
    {
        /// <summary>Stand-in only: SharePoint reads templates from installed features.</summary>
        public SPWorkflowTemplate(Guid id, string name, Type workflowType) { Id = id; WorkflowType = workflowType; }
        /// <summary>
        /// The name passed to the constructor is dropped, so this template has no Name.
        /// SharePoint's SPWorkflowTemplate exposes its name.
        /// </summary>
        public Guid Id { get; private set; }
        internal Type WorkflowType { get; private set; }
    }

    public class SPWorkflowTemplateCollection
    {
        readonly List<SPWorkflowTemplate> templates = new List<SPWorkflowTemplate>();
        public SPWorkflowTemplate this[Guid id] { get { return templates.FirstOrDefault(t => t.Id == id); } }

        /// <summary>Stand-in only: registers a template by id with its workflow class.</summary>
        public void Add(SPWorkflowTemplate template) { templates.Add(template); }
    }

    public class SPWorkflowAssociation
    {
        SPWorkflowAssociation(SPWorkflowTemplate template, string name)
        {
            Id = Guid.NewGuid(); BaseTemplate = template; Name = name;
        }

        public static SPWorkflowAssociation CreateListContentTypeAssociation(SPWorkflowTemplate baseTemplate, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(baseTemplate, name) { TaskListId = taskList.ID, HistoryListId = historyList.ID };
        }

        public static SPWorkflowAssociation CreateSiteContentTypeAssociation(SPWorkflowTemplate baseTemplate, string name, string strTaskList, string strHistoryList)
        {
            return new SPWorkflowAssociation(baseTemplate, name) { TaskListTitle = strTaskList, HistoryListTitle = strHistoryList };
        }

        public Guid Id { get; private set; }
        public string Name { get; set; }
        public SPWorkflowTemplate BaseTemplate { get; private set; }
        public bool AutoStartCreate { get; set; }
        public bool AutoStartChange { get; set; }
        public bool AllowManual { get; set; }
        public string Description { get; set; }
        public string AssociationData { get; set; }
        public Guid TaskListId { get; private set; }
        public Guid HistoryListId { get; private set; }
        public string TaskListTitle { get; private set; }
        public string HistoryListTitle { get; private set; }
    }

    public class SPWorkflowAssociationCollection : IEnumerable
    {
        readonly List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();

        /// <summary>Null when there is no association of that id.</summary>
        public SPWorkflowAssociation this[Guid associationId] { get { return associations.FirstOrDefault(a => a.Id == associationId); } }
        public int Count { get { return associations.Count; } }

        /// <summary>
        /// Add is internal here and is reached through SPContentType.AddWorkflowAssociation.
        /// SharePoint's collection has a public Add(SPWorkflowAssociation).
        /// </summary>
        internal SPWorkflowAssociation Add(SPWorkflowAssociation association, string owner)
        {
            associations.Add(association);
            SPLog.Write("association added: '{0}' {1} on {2}, data '{3}'", association.Name, association.Id, owner, association.AssociationData);
            return association;
        }

        /// <summary>
        /// Update is internal here too. SharePoint's collection offers a public
        /// Update(SPWorkflowAssociation).
        /// </summary>
        internal void Update(SPWorkflowAssociation association, string owner)
        {
            int index = associations.FindIndex(a => a.Id == association.Id);
            if (index < 0) throw new SPException("No association " + association.Id + " on " + owner);
            associations[index] = association;
            SPLog.Write("association updated: '{0}' {1} on {2}, data '{3}'", association.Name, association.Id, owner, association.AssociationData);
        }

        public IEnumerator GetEnumerator() { return associations.GetEnumerator(); }
    }

    public class SPWorkflow
    {
        internal SPWorkflow(Guid instanceId, SPWorkflowAssociation association, SPList taskList)
        {
            InstanceId = instanceId; ParentAssociation = association; TaskList = taskList;
        }

        public Guid InstanceId { get; private set; }
        public Guid AssociationId { get { return ParentAssociation.Id; } }
        public SPWorkflowAssociation ParentAssociation { get; private set; }
        public SPList TaskList { get; private set; }
        public bool IsCompleted { get; internal set; }
        internal WorkflowInstance Instance;
        internal Guid WaitingTaskId;
    }

    public class SPWorkflowCollection : List<SPWorkflow> { }

    public class SPWorkflowActivationProperties
    {
        public SPListItem Item { get; set; }
        public int ItemId { get; set; }
        public SPList List { get; set; }
        public SPWeb Web { get; set; }
        public SPSite Site { get; set; }
        public SPList TaskList { get; set; }
        public SPList HistoryList { get; set; }
        public string AssociationData { get; set; }
        public string InitiationData { get; set; }
        public Guid WorkflowId { get; set; }
        public SPWorkflow Workflow { get; set; }
        public SPUser OriginatorUser { get; set; }
    }

    public class SPWorkflowTaskProperties
    {
        public SPWorkflowTaskProperties() { ExtendedProperties = new Hashtable(); }
        public string Title { get; set; }
        public string AssignedTo { get; set; }
        public Hashtable ExtendedProperties { get; set; }
        public int TaskItemId { get; set; }
    }

    public class SPWorkflowManager
    {
        static readonly WorkflowRuntime runtime = new WorkflowRuntime();
        static readonly List<SPWorkflow> running = new List<SPWorkflow>();

        static SPWorkflowManager()
        {
            runtime.WorkflowIdled += (s, e) => SPLog.Write("workflow waiting: {0}", e.WorkflowInstance.InstanceId);
            runtime.WorkflowCompleted += (s, e) => Closed(e.WorkflowInstance.InstanceId, "workflow completed: {0}");
            runtime.WorkflowTerminated += (s, e) => Closed(e.WorkflowInstance.InstanceId, "workflow terminated: {0} " + e.Exception.Message);
        }

        static void Closed(Guid instanceId, string message)
        {
            SPWorkflow workflow = running.First(w => w.InstanceId == instanceId);
            workflow.IsCompleted = true;
            running.Remove(workflow);
            SPLog.Write(message, instanceId);
        }

        /// <summary>
        /// Starts the association's workflow on the item and runs it until it waits or ends. An
        /// association still running on the item throws SPException -2130575205.
        /// </summary>
        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData)
        {
            if (association == null) throw new ArgumentNullException("association");
            if (item.Workflows.Any(w => w.AssociationId == association.Id && !w.IsCompleted))
                throw new SPException("This workflow is already running on the item.", -2130575205);

            SPWeb web = item.ParentList.ParentWeb;
            SPList taskList = association.TaskListTitle == null ? web.Lists[association.TaskListId] : web.Lists.Ensure(association.TaskListTitle, SPListTemplateType.Tasks);
            SPList historyList = association.HistoryListTitle == null ? web.Lists[association.HistoryListId] : web.Lists.Ensure(association.HistoryListTitle, SPListTemplateType.WorkflowHistory);

            WorkflowInstance instance = runtime.CreateWorkflow(association.BaseTemplate.WorkflowType);
            SPWorkflow workflow = new SPWorkflow(instance.InstanceId, association, taskList) { Instance = instance };
            string login = HttpContext.Current == null ? null : HttpContext.Current.User == null ? null : HttpContext.Current.User.Identity.Name;
            ((SharePointSequentialWorkflowActivity)instance.GetWorkflowDefinition()).ActivationProperties = new SPWorkflowActivationProperties
            {
                Item = item, ItemId = item.ID, List = item.ParentList, Web = web, Site = new SPSite(web.Url),
                TaskList = taskList, HistoryList = historyList, AssociationData = association.AssociationData,
                InitiationData = eventData, WorkflowId = instance.InstanceId, Workflow = workflow,
                OriginatorUser = web.AllUsers.Cast<SPUser>().FirstOrDefault(u => u.LoginName == login)
            };
            item.Workflows.Add(workflow);
            running.Add(workflow);
            SPLog.Write("workflow started: {0} '{1}' on {2} #{3}", instance.InstanceId, association.Name, item.ParentList.Title, item.ID);
            instance.Start();
            return workflow;
        }

        /// <summary>A change to a task that a workflow waits on resumes that workflow.</summary>
        internal static void OnItemUpdated(SPListItem item)
        {
            SPWorkflow workflow = running.FirstOrDefault(w => w.WaitingTaskId != Guid.Empty && w.WaitingTaskId == item.UniqueId);
            if (workflow == null) return;
            workflow.WaitingTaskId = Guid.Empty;
            workflow.Instance.EnqueueItem(OnTaskChanged.QueueFor(item.UniqueId), new ExternalDataEventArgs(workflow.InstanceId), null, null);
        }
    }
}
