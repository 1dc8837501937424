// Stand-in for SharePoint's workflow activities (Microsoft.SharePoint.WorkflowActions), run by the
// workflow-engine stand-in: they read the activation properties that SPWorkflowManager hands the
// root SharePointSequentialWorkflowActivity.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.WorkflowActions
{
    /// <summary>
    /// Every activity here reaches the activation properties through PropertiesOf, which climbs to
    /// the root workflow. The method activities raise MethodInvoking before Run, so its handlers
    /// run before the work. OnTaskChanged records its task id as the one the workflow waits on
    /// before it starts waiting.
    /// </summary>
    public class SharePointSequentialWorkflowActivity : SequentialWorkflowActivity
    {
        internal SPWorkflowActivationProperties ActivationProperties;

        internal static SPWorkflowActivationProperties PropertiesOf(Activity activity)
        {
            while (activity.Parent != null) activity = activity.Parent;
            return ((SharePointSequentialWorkflowActivity)activity).ActivationProperties;
        }
    }

    /// <summary>Base of the activities that raise MethodInvoking before they do their work.</summary>
    public abstract class SPMethodActivity : Activity
    {
        public static DependencyProperty MethodInvokingEvent = DependencyProperty.Register("MethodInvoking", typeof(EventHandler), typeof(SPMethodActivity));

        public event EventHandler MethodInvoking
        {
            add { AddHandler(MethodInvokingEvent, value); }
            remove { RemoveHandler(MethodInvokingEvent, value); }
        }

        public CorrelationToken CorrelationToken { get; set; }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            RaiseEvent(MethodInvokingEvent, this, EventArgs.Empty);
            Run(SharePointSequentialWorkflowActivity.PropertiesOf(this));
            return ActivityExecutionStatus.Closed;
        }

        internal abstract void Run(SPWorkflowActivationProperties properties);
    }

    public sealed class OnWorkflowActivated : HandleExternalEventActivity
    {
        public static DependencyProperty WorkflowIdProperty = DependencyProperty.Register("WorkflowId", typeof(Guid), typeof(OnWorkflowActivated));
        public static DependencyProperty WorkflowPropertiesProperty = DependencyProperty.Register("WorkflowProperties", typeof(SPWorkflowActivationProperties), typeof(OnWorkflowActivated));

        public Guid WorkflowId { get { return (Guid)GetValue(WorkflowIdProperty); } set { SetValue(WorkflowIdProperty, value); } }
        public SPWorkflowActivationProperties WorkflowProperties
        {
            get { return (SPWorkflowActivationProperties)GetValue(WorkflowPropertiesProperty); }
            set { SetValue(WorkflowPropertiesProperty, value); }
        }

        /// <summary>The activation has already happened when the workflow runs: hands its properties on at once.</summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            SPWorkflowActivationProperties properties = SharePointSequentialWorkflowActivity.PropertiesOf(this);
            WorkflowProperties = properties;
            WorkflowId = properties.WorkflowId;
            RaiseEvent(InvokedEvent, this, new ExternalDataEventArgs(properties.WorkflowId));
            return ActivityExecutionStatus.Closed;
        }
    }

    public sealed class LogToHistoryListActivity : SPMethodActivity
    {
        public TimeSpan Duration { get; set; }
        public SPWorkflowHistoryEventType EventId { get; set; }
        public string HistoryDescription { get; set; }
        public string HistoryOutcome { get; set; }
        public string OtherData { get; set; }
        public int UserId { get; set; }

        /// <summary>
        /// Duration and UserId are not written here, while SharePoint records both in the history
        /// entry.
        /// </summary>
        internal override void Run(SPWorkflowActivationProperties properties)
        {
            SPListItem entry = properties.HistoryList.Items.Add();
            entry["WorkflowInstance"] = properties.WorkflowId;
            entry["List"] = properties.List.ID;
            entry["Item"] = properties.ItemId;
            entry["Event"] = EventId;
            entry["Occurred"] = DateTime.Now;
            entry["Outcome"] = HistoryOutcome;
            entry["Description"] = HistoryDescription;
            entry["Data"] = OtherData;
            entry.Update();
        }
    }

    public sealed class SendEmail : SPMethodActivity
    {
        public static DependencyProperty ToProperty = DependencyProperty.Register("To", typeof(string), typeof(SendEmail));

        public string To { get { return (string)GetValue(ToProperty); } set { SetValue(ToProperty, value); } }
        public string BCC { get; set; }
        public string Body { get; set; }
        public string CC { get; set; }
        public string From { get; set; }
        public StringDictionary Headers { get; set; }
        public bool IncludeStatus { get; set; }
        public string Subject { get; set; }

        internal override void Run(SPWorkflowActivationProperties properties)
        {
            // Only To, Subject and Body are sent here; CC, BCC, From and Headers are ignored,
            // while SharePoint's SendEmail activity uses them.
            SPUtility.SendEmail(properties.Web, false, false, To, Subject, Body);
        }
    }

    public sealed class CreateTask : SPMethodActivity
    {
        public static DependencyProperty TaskIdProperty = DependencyProperty.Register("TaskId", typeof(Guid), typeof(CreateTask));
        public static DependencyProperty TaskPropertiesProperty = DependencyProperty.Register("TaskProperties", typeof(SPWorkflowTaskProperties), typeof(CreateTask));

        public Guid TaskId { get { return (Guid)GetValue(TaskIdProperty); } set { SetValue(TaskIdProperty, value); } }
        public SPWorkflowTaskProperties TaskProperties
        {
            get { return (SPWorkflowTaskProperties)GetValue(TaskPropertiesProperty); }
            set { SetValue(TaskPropertiesProperty, value); }
        }
        public int ListItemId { get; set; }
        public HybridDictionary SpecialPermissions { get; set; }

        /// <summary>Adds the task item: the task id becomes its GUID, the extended properties its fields.</summary>
        internal override void Run(SPWorkflowActivationProperties properties)
        {
            // SpecialPermissions is ignored here, while SharePoint applies it to the new task
            // item.
            SPListItem task = properties.TaskList.Items.Add();
            task["GUID"] = TaskId;
            task["Title"] = TaskProperties.Title;
            task["AssignedTo"] = TaskProperties.AssignedTo;
            foreach (DictionaryEntry entry in TaskProperties.ExtendedProperties)
            {
                if (entry.Key is Guid) task[(Guid)entry.Key] = entry.Value;
                else task[(string)entry.Key] = entry.Value;
            }
            task["WorkflowItemId"] = properties.ItemId;
            task["WorkflowListId"] = properties.List.ID;
            task["WorkflowName"] = properties.Workflow.ParentAssociation.Name;
            task["WorkflowInstanceID"] = properties.WorkflowId;
            task.Update();
            ListItemId = task.ID;
        }
    }

    public sealed class DeleteTask : SPMethodActivity
    {
        public static DependencyProperty TaskIdProperty = DependencyProperty.Register("TaskId", typeof(Guid), typeof(DeleteTask));
        public Guid TaskId { get { return (Guid)GetValue(TaskIdProperty); } set { SetValue(TaskIdProperty, value); } }

        internal override void Run(SPWorkflowActivationProperties properties)
        {
            OnTaskChanged.Find(properties, TaskId).Delete();
        }
    }

    /// <summary>Waits until the task item is updated, then hands on its values as AfterProperties.</summary>
    public sealed class OnTaskChanged : HandleExternalEventActivity
    {
        public static DependencyProperty TaskIdProperty = DependencyProperty.Register("TaskId", typeof(Guid), typeof(OnTaskChanged));
        public static DependencyProperty BeforePropertiesProperty = DependencyProperty.Register("BeforeProperties", typeof(SPWorkflowTaskProperties), typeof(OnTaskChanged));
        public static DependencyProperty AfterPropertiesProperty = DependencyProperty.Register("AfterProperties", typeof(SPWorkflowTaskProperties), typeof(OnTaskChanged));

        public Guid TaskId { get { return (Guid)GetValue(TaskIdProperty); } set { SetValue(TaskIdProperty, value); } }
        public SPWorkflowTaskProperties BeforeProperties
        {
            get { return (SPWorkflowTaskProperties)GetValue(BeforePropertiesProperty); }
            set { SetValue(BeforePropertiesProperty, value); }
        }
        public SPWorkflowTaskProperties AfterProperties
        {
            get { return (SPWorkflowTaskProperties)GetValue(AfterPropertiesProperty); }
            set { SetValue(AfterPropertiesProperty, value); }
        }
        public string Executor { get; set; }

        internal static string QueueFor(Guid taskId) { return "OnTaskChanged " + taskId; }
        public override IComparable QueueName { get { return QueueFor(TaskId); } }

        internal static SPListItem Find(SPWorkflowActivationProperties properties, Guid taskId)
        {
            return properties.TaskList.Items.Cast<SPListItem>().First(i => i.UniqueId == taskId);
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            SharePointSequentialWorkflowActivity.PropertiesOf(this).Workflow.WaitingTaskId = TaskId;
            return base.Execute(executionContext);
        }

        /// <summary>
        /// BeforeProperties and Executor are left unset here, while SharePoint fills both when the
        /// change arrives.
        /// </summary>
        protected override void OnInvoked(EventArgs e)
        {
            SPListItem task = Find(SharePointSequentialWorkflowActivity.PropertiesOf(this), TaskId);
            SPWorkflowTaskProperties after = new SPWorkflowTaskProperties { TaskItemId = task.ID, Title = task.Title, AssignedTo = (string)task["AssignedTo"] };
            foreach (var value in task.Values)
                after.ExtendedProperties[value.Key] = value.Value;
            AfterProperties = after;
        }
    }
}
