/*
 * Runs a new-hire process for one list item. After activation it logs a comment, emails the
 * address kept in the association data, and creates a task that carries the item's name fields. It
 * waits for that task to change, then writes the task's login name and email address into
 * attributes of the item's XML file. Next it sends a final email, creates the directory user from
 * the same task values, and deletes the task. Task activities share the "taskToken" correlation
 * and the TaskId property. Any exception is caught by one fault handler, which logs it to workflow
 * history.
 */
namespace NorteTor
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Xml;

    using System.Workflow.Activities;
    using System.Workflow.ComponentModel;
    using System.Workflow.Runtime;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;

    using NorteTor.Pages;

    public sealed class Workflow1 : SharePointSequentialWorkflowActivity
    {
        private CreateUser createUser1;
        private DeleteTask deleteTask1;
        private SendEmail sendEmail2;
        private LogToHistoryListActivity logToHistoryListActivity2;
        private FaultHandlerActivity faultHandlerActivity1;
        private FaultHandlersActivity faultHandlersActivity1;
        private OnTaskChanged onTaskChanged1;
        private CreateTask createTask1;
        private SendEmail sendEmail1;
        private LogToHistoryListActivity logToHistoryListActivity1;
        private OnWorkflowActivated onWorkflowActivated1;

        /// <summary>
        /// OnWorkflowActivated fills both fields through its bindings before any later activity
        /// reads them.
        /// </summary>
        public Guid workflowId = default(Guid);
        public SPWorkflowActivationProperties workflowProperties = new SPWorkflowActivationProperties();

        public static DependencyProperty TaskPropertiesProperty = DependencyProperty.Register("TaskProperties", typeof(SPWorkflowTaskProperties), typeof(Workflow1));
        public static DependencyProperty TaskIdProperty = DependencyProperty.Register("TaskId", typeof(Guid), typeof(Workflow1));
        public static DependencyProperty TaskAfterPropertiesProperty = DependencyProperty.Register("TaskAfterProperties", typeof(SPWorkflowTaskProperties), typeof(Workflow1));
        public static DependencyProperty SendEmailToProperty = DependencyProperty.Register("SendEmailTo", typeof(string), typeof(Workflow1));

        public Workflow1()
        {
            InitializeComponent();
        }

        [Browsable(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        [Category("Misc")]
        public SPWorkflowTaskProperties TaskProperties
        {
            get
            {
                return ((SPWorkflowTaskProperties)(base.GetValue(Workflow1.TaskPropertiesProperty)));
            }
            set
            {
                base.SetValue(Workflow1.TaskPropertiesProperty, value);
            }
        }

        [Browsable(true)]
        [Category("Misc")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        public Guid TaskId
        {
            get
            {
                return ((Guid)(base.GetValue(Workflow1.TaskIdProperty)));
            }
            set
            {
                base.SetValue(Workflow1.TaskIdProperty, value);
            }
        }

        /// <summary>
        /// Runs just before createTask1 executes. The new TaskId is bound into onTaskChanged1 and
        /// deleteTask1 too, so all three act on the same task. The name fields are stored under
        /// TaskEdit's field ids.
        /// </summary>
        private void createTask1_MethodInvoking(object sender, EventArgs e)
        {
            SPListItem item = workflowProperties.Item;

            TaskId = Guid.NewGuid();
            TaskProperties = new SPWorkflowTaskProperties();
            TaskProperties.Title = "VS New Hire " + item.Title;
            TaskProperties.AssignedTo = "DEMO\\SharePoint";
            TaskProperties.ExtendedProperties[TaskEdit.FLD_GUID_FIRSTNAME] = item["First Name"];
            TaskProperties.ExtendedProperties[TaskEdit.FLD_GUID_LASTNAME] = item["Last Name"];
            TaskProperties.ExtendedProperties[TaskEdit.FLD_GUID_MIDDLENAME] = item["Middle Name"];
        }

        [Category("Misc")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public SPWorkflowTaskProperties TaskAfterProperties
        {
            get
            {
                return ((SPWorkflowTaskProperties)(base.GetValue(Workflow1.TaskAfterPropertiesProperty)));
            }
            set
            {
                base.SetValue(Workflow1.TaskAfterPropertiesProperty, value);
            }
        }

        /// <summary>
        /// The sender's parent is the fault handler it was added to in InitializeComponent. Its
        /// Fault holds the caught exception, whose full text goes to both history fields.
        /// </summary>
        private void logToHistoryListActivity2_MethodInvoking(object sender, EventArgs e)
        {
            LogToHistoryListActivity logActivity = (LogToHistoryListActivity)sender;
            FaultHandlerActivity faultHandler = (FaultHandlerActivity)logActivity.Parent;

            logActivity.HistoryDescription = faultHandler.Fault.ToString();
            logActivity.OtherData = faultHandler.Fault.ToString();
        }

        /// <summary>
        /// Loads the item's file as XML with no resolver, so external references are not fetched.
        /// Both attributes are matched by local name, which ignores namespace prefixes. If either
        /// attribute is missing, the node is null, the assignment throws, and the fault handler
        /// logs the error. The task item is located through TaskAfterProperties.TaskItemId, which
        /// onTaskChanged1 fills.
        /// </summary>
        private void onTaskChanged1_Invoked(object sender, ExternalDataEventArgs e)
        {
            SPListItem item = workflowProperties.Item;
            SPFile file = item.File;
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;

            using (Stream input = file.OpenBinaryStream(SPOpenBinaryOptions.SkipVirusScan))
            {
                document.Load(input);
            }

            SPListItem taskItem = workflowProperties.TaskList.GetItemById(TaskAfterProperties.TaskItemId);

            XmlNode loginNode = document.SelectSingleNode("/*[local-name()='myFields']/@*[local-name()='LoginAccountName']");
            XmlNode emailNode = document.SelectSingleNode("/*[local-name()='myFields']/@*[local-name()='EmailAddress']");

            loginNode.InnerText = (string)taskItem[TaskEdit.FLD_GUID_LOGIN_NAME];
            emailNode.InnerText = (string)taskItem[TaskEdit.FLD_GUID_EMAIL_ADDR];

            using (MemoryStream output = new MemoryStream())
            {
                document.Save(output);
                // Rewinds to the start, because Save leaves the position at the end and SaveBinary
                // would otherwise read nothing.
                output.Seek(0, SeekOrigin.Begin);
                file.SaveBinary(output);
            }
        }

        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
        [Category("Misc")]
        [Browsable(true)]
        public string SendEmailTo
        {
            get
            {
                return ((string)(base.GetValue(Workflow1.SendEmailToProperty)));
            }
            set
            {
                base.SetValue(Workflow1.SendEmailToProperty, value);
            }
        }

        /// <summary>
        /// sendEmail2 is bound to the same SendEmailTo property, so it reuses this address.
        /// </summary>
        private void sendEmail1_MethodInvoking(object sender, EventArgs e)
        {
            SendEmailTo = workflowProperties.AssociationData;
        }

        /// <summary>
        /// Runs inside CreateUser.Execute before its guard. If the task's login name is empty, no
        /// account is created.
        /// </summary>
        private void createUser1_MethodInvoking(object sender, EventArgs e)
        {
            SPListItem taskItem = workflowProperties.TaskList.GetItemById(TaskAfterProperties.TaskItemId);

            createUser1.UserName = (string)taskItem[TaskEdit.FLD_GUID_LOGIN_NAME];
            createUser1.Email = (string)taskItem[TaskEdit.FLD_GUID_EMAIL_ADDR];
        }

        #region Designer generated code

        /// <summary>
        /// Wires each activity and its bindings. The order of the Activities.Add calls at the end
        /// sets the order in which the workflow runs them.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            CorrelationToken correlationtoken1 = new CorrelationToken();
            ActivityBind activitybind1 = new ActivityBind();
            CorrelationToken correlationtoken2 = new CorrelationToken();
            ActivityBind activitybind2 = new ActivityBind();
            ActivityBind activitybind3 = new ActivityBind();
            ActivityBind activitybind4 = new ActivityBind();
            ActivityBind activitybind5 = new ActivityBind();
            ActivityBind activitybind6 = new ActivityBind();
            ActivityBind activitybind7 = new ActivityBind();
            ActivityBind activitybind8 = new ActivityBind();
            ActivityBind activitybind9 = new ActivityBind();
            ActivityBind activitybind10 = new ActivityBind();
            this.logToHistoryListActivity2 = new LogToHistoryListActivity();
            this.faultHandlerActivity1 = new FaultHandlerActivity();
            this.faultHandlersActivity1 = new FaultHandlersActivity();
            this.deleteTask1 = new DeleteTask();
            this.createUser1 = new CreateUser();
            this.sendEmail2 = new SendEmail();
            this.onTaskChanged1 = new OnTaskChanged();
            this.createTask1 = new CreateTask();
            this.sendEmail1 = new SendEmail();
            this.logToHistoryListActivity1 = new LogToHistoryListActivity();
            this.onWorkflowActivated1 = new OnWorkflowActivated();
            // 
            // logToHistoryListActivity2
            // 
            this.logToHistoryListActivity2.Duration = TimeSpan.Parse("-10675199.02:48:05.4775808");
            this.logToHistoryListActivity2.EventId = SPWorkflowHistoryEventType.WorkflowComment;
            this.logToHistoryListActivity2.HistoryDescription = "";
            this.logToHistoryListActivity2.HistoryOutcome = "";
            this.logToHistoryListActivity2.Name = "logToHistoryListActivity2";
            this.logToHistoryListActivity2.OtherData = "";
            this.logToHistoryListActivity2.UserId = -1;
            this.logToHistoryListActivity2.MethodInvoking += new EventHandler(this.logToHistoryListActivity2_MethodInvoking);
            // 
            // faultHandlerActivity1
            // 
            this.faultHandlerActivity1.Activities.Add(this.logToHistoryListActivity2);
            this.faultHandlerActivity1.FaultType = typeof(Exception);
            this.faultHandlerActivity1.Name = "faultHandlerActivity1";
            // 
            // faultHandlersActivity1
            // 
            this.faultHandlersActivity1.Activities.Add(this.faultHandlerActivity1);
            this.faultHandlersActivity1.Name = "faultHandlersActivity1";
            // 
            // deleteTask1
            // 
            correlationtoken1.Name = "taskToken";
            correlationtoken1.OwnerActivityName = "Workflow1";
            this.deleteTask1.CorrelationToken = correlationtoken1;
            this.deleteTask1.Name = "deleteTask1";
            activitybind1.Name = "Workflow1";
            activitybind1.Path = "TaskId";
            this.deleteTask1.SetBinding(DeleteTask.TaskIdProperty, activitybind1);
            // 
            // createUser1
            // 
            this.createUser1.Attributes = null;
            this.createUser1.Email = null;
            this.createUser1.Groups = null;
            this.createUser1.Name = "createUser1";
            this.createUser1.OU = "CN=Users,DC=demo,DC=prirevo,DC=com";
            this.createUser1.Password = null;
            this.createUser1.Server = "dc01.example:636";
            this.createUser1.UserName = null;
            this.createUser1.MethodInvoking += new EventHandler(this.createUser1_MethodInvoking);
            // 
            // sendEmail2
            // 
            this.sendEmail2.BCC = null;
            this.sendEmail2.Body = "Final Email";
            this.sendEmail2.CC = null;
            correlationtoken2.Name = "workflowToken";
            correlationtoken2.OwnerActivityName = "Workflow1";
            this.sendEmail2.CorrelationToken = correlationtoken2;
            this.sendEmail2.From = null;
            this.sendEmail2.Headers = null;
            this.sendEmail2.IncludeStatus = false;
            this.sendEmail2.Name = "sendEmail2";
            this.sendEmail2.Subject = "Final Email";
            activitybind2.Name = "Workflow1";
            activitybind2.Path = "SendEmailTo";
            this.sendEmail2.SetBinding(SendEmail.ToProperty, activitybind2);
            // 
            // onTaskChanged1
            // 
            activitybind3.Name = "Workflow1";
            activitybind3.Path = "TaskAfterProperties";
            activitybind4.Name = "Workflow1";
            activitybind4.Path = "TaskProperties";
            this.onTaskChanged1.CorrelationToken = correlationtoken1;
            this.onTaskChanged1.Executor = null;
            this.onTaskChanged1.Name = "onTaskChanged1";
            activitybind5.Name = "Workflow1";
            activitybind5.Path = "TaskId";
            this.onTaskChanged1.Invoked += new EventHandler<ExternalDataEventArgs>(this.onTaskChanged1_Invoked);
            this.onTaskChanged1.SetBinding(OnTaskChanged.BeforePropertiesProperty, activitybind4);
            this.onTaskChanged1.SetBinding(OnTaskChanged.AfterPropertiesProperty, activitybind3);
            this.onTaskChanged1.SetBinding(OnTaskChanged.TaskIdProperty, activitybind5);
            // 
            // createTask1
            // 
            this.createTask1.CorrelationToken = correlationtoken1;
            this.createTask1.ListItemId = -1;
            this.createTask1.Name = "createTask1";
            this.createTask1.SpecialPermissions = null;
            activitybind6.Name = "Workflow1";
            activitybind6.Path = "TaskId";
            activitybind7.Name = "Workflow1";
            activitybind7.Path = "TaskProperties";
            this.createTask1.MethodInvoking += new EventHandler(this.createTask1_MethodInvoking);
            this.createTask1.SetBinding(CreateTask.TaskPropertiesProperty, activitybind7);
            this.createTask1.SetBinding(CreateTask.TaskIdProperty, activitybind6);
            // 
            // sendEmail1
            // 
            this.sendEmail1.BCC = null;
            this.sendEmail1.Body = "This is the body";
            this.sendEmail1.CC = null;
            this.sendEmail1.CorrelationToken = correlationtoken2;
            this.sendEmail1.From = null;
            this.sendEmail1.Headers = null;
            this.sendEmail1.IncludeStatus = false;
            this.sendEmail1.Name = "sendEmail1";
            this.sendEmail1.Subject = "VS Workflow message";
            activitybind8.Name = "Workflow1";
            activitybind8.Path = "SendEmailTo";
            this.sendEmail1.MethodInvoking += new EventHandler(this.sendEmail1_MethodInvoking);
            this.sendEmail1.SetBinding(SendEmail.ToProperty, activitybind8);
            // 
            // logToHistoryListActivity1
            // 
            this.logToHistoryListActivity1.Duration = TimeSpan.Parse("-10675199.02:48:05.4775808");
            this.logToHistoryListActivity1.EventId = SPWorkflowHistoryEventType.WorkflowComment;
            this.logToHistoryListActivity1.HistoryDescription = "This is my history description";
            this.logToHistoryListActivity1.HistoryOutcome = "";
            this.logToHistoryListActivity1.Name = "logToHistoryListActivity1";
            this.logToHistoryListActivity1.OtherData = "";
            this.logToHistoryListActivity1.UserId = -1;
            // 
            // onWorkflowActivated1
            // 
            activitybind9.Name = "Workflow1";
            activitybind9.Path = "workflowId";
            this.onWorkflowActivated1.CorrelationToken = correlationtoken2;
            this.onWorkflowActivated1.EventName = "OnWorkflowActivated";
            this.onWorkflowActivated1.Name = "onWorkflowActivated1";
            activitybind10.Name = "Workflow1";
            activitybind10.Path = "workflowProperties";
            this.onWorkflowActivated1.SetBinding(OnWorkflowActivated.WorkflowIdProperty, activitybind9);
            this.onWorkflowActivated1.SetBinding(OnWorkflowActivated.WorkflowPropertiesProperty, activitybind10);
            // 
            // Workflow1
            // 
            this.Activities.Add(this.onWorkflowActivated1);
            this.Activities.Add(this.logToHistoryListActivity1);
            this.Activities.Add(this.sendEmail1);
            this.Activities.Add(this.createTask1);
            this.Activities.Add(this.onTaskChanged1);
            this.Activities.Add(this.sendEmail2);
            this.Activities.Add(this.createUser1);
            this.Activities.Add(this.deleteTask1);
            this.Activities.Add(this.faultHandlersActivity1);
            this.Name = "Workflow1";
            this.CanModifyActivities = false;
        }

        #endregion
    }
}
