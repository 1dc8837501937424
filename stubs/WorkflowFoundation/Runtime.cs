// Stand-in for Windows Workflow Foundation 3 (System.Workflow.Activities and System.Workflow.Runtime):
// a plain, synchronous runtime that runs a sequential workflow's activity tree, parks it on an
// activity that waits for an event, and resumes it when EnqueueItem delivers that event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;

namespace System.Workflow.Activities
{
    [Serializable]
    public class ExternalDataEventArgs : EventArgs
    {
        public ExternalDataEventArgs(Guid instanceId) { InstanceId = instanceId; }
        public Guid InstanceId { get; set; }
    }

    public class SequentialWorkflowActivity : CompositeActivity { }

    /// <summary>Waits until an item is enqueued under its QueueName, then raises Invoked and closes.</summary>
    public class HandleExternalEventActivity : Activity
    {
        public static readonly DependencyProperty InvokedEvent = DependencyProperty.Register("Invoked", typeof(EventHandler<ExternalDataEventArgs>), typeof(HandleExternalEventActivity));

        public event EventHandler<ExternalDataEventArgs> Invoked
        {
            add { AddHandler(InvokedEvent, value); }
            remove { RemoveHandler(InvokedEvent, value); }
        }

        public string EventName { get; set; }
        public CorrelationToken CorrelationToken { get; set; }

        /// <summary>
        /// The stub queues under the activity's Name. The System.Workflow activity queues under an
        /// EventQueueName built from its interface type, event name and correlation values.
        /// </summary>
        public virtual IComparable QueueName { get { return Name; } }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Executing;
        }

        protected virtual void OnInvoked(EventArgs e) { }

        internal void Deliver(object item)
        {
            OnInvoked((EventArgs)item);
            RaiseEvent(InvokedEvent, this, (EventArgs)item);
        }
    }
}

namespace System.Workflow.Runtime
{
    using System.Workflow.Activities;

    public class WorkflowEventArgs : EventArgs
    {
        internal WorkflowEventArgs(WorkflowInstance instance) { WorkflowInstance = instance; }
        public WorkflowInstance WorkflowInstance { get; private set; }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs
    {
        internal WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception) : base(instance) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class WorkflowValidationFailedException : Exception
    {
        public WorkflowValidationFailedException(string message, ValidationErrorCollection errors) : base(message) { Errors = errors; }
        public ValidationErrorCollection Errors { get; private set; }
    }

    /// <summary>
    /// The stub interface is empty. The System.Workflow interface declares Commit, Complete and
    /// MustCommit, which its runtime calls for the work handed to EnqueueItem.
    /// </summary>
    public interface IPendingWork { }

    public class WorkflowRuntime
    {
        public event EventHandler<WorkflowEventArgs> WorkflowIdled;
        public event EventHandler<WorkflowEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            return CreateWorkflow(workflowType, null);
        }

        /// <summary>Builds the workflow, sets the named public properties of its root, and validates every activity.</summary>
        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues)
        {
            CompositeActivity root = (CompositeActivity)Activator.CreateInstance(workflowType);
            if (namedArgumentValues != null)
                foreach (KeyValuePair<string, object> pair in namedArgumentValues)
                    workflowType.GetProperty(pair.Key).SetValue(root, pair.Value, null);

            ValidationErrorCollection errors = new ValidationErrorCollection();
            Validate(root, new ValidationManager(), errors);
            if (errors.Count > 0)
                throw new WorkflowValidationFailedException("The workflow failed validation: " + string.Join("; ", errors.Select(e => e.ErrorText)), errors);

            return new WorkflowInstance(this, Guid.NewGuid(), root);
        }

        static void Validate(Activity activity, ValidationManager manager, ValidationErrorCollection errors)
        {
            foreach (ActivityValidatorAttribute attribute in activity.GetType().GetCustomAttributes(typeof(ActivityValidatorAttribute), true))
            {
                ActivityValidator validator = (ActivityValidator)Activator.CreateInstance(Type.GetType(attribute.ValidatorTypeName, true), true);
                foreach (ValidationError error in validator.ValidateProperties(manager, activity))
                    errors.Add(error);
            }
            CompositeActivity composite = activity as CompositeActivity;
            if (composite != null)
                foreach (Activity child in composite.Activities)
                    Validate(child, manager, errors);
        }

        internal void OnIdled(WorkflowInstance instance)
        {
            if (WorkflowIdled != null) WorkflowIdled(this, new WorkflowEventArgs(instance));
        }

        internal void OnClosed(WorkflowInstance instance, Exception exception)
        {
            if (exception == null && WorkflowCompleted != null) WorkflowCompleted(this, new WorkflowEventArgs(instance));
            if (exception != null && WorkflowTerminated != null) WorkflowTerminated(this, new WorkflowTerminatedEventArgs(instance, exception));
        }
    }

    public sealed class WorkflowInstance
    {
        sealed class Frame
        {
            public CompositeActivity Composite;
            public int Next;
        }

        readonly Stack<Frame> frames = new Stack<Frame>();
        readonly CompositeActivity root;
        HandleExternalEventActivity waiting;

        internal WorkflowInstance(WorkflowRuntime runtime, Guid instanceId, CompositeActivity root)
        {
            WorkflowRuntime = runtime;
            InstanceId = instanceId;
            this.root = root;
        }

        public Guid InstanceId { get; private set; }
        public WorkflowRuntime WorkflowRuntime { get; private set; }

        public Activity GetWorkflowDefinition() { return root; }

        /// <summary>
        /// Start runs the workflow on the caller's thread until it idles, completes or faults. The
        /// System.Workflow default scheduler runs it on a pool thread, and Start returns at once.
        /// </summary>
        public void Start()
        {
            frames.Push(new Frame { Composite = root });
            Run();
        }

        /// <summary>Hands item to the activity waiting on queueName and runs the workflow on from there.</summary>
        public void EnqueueItem(IComparable queueName, object item, IPendingWork pendingWork, object workItem)
        {
            // pendingWork and workItem are ignored here. System.Workflow passes the work item to
            // pendingWork when the workflow's state is committed.
            if (waiting == null || waiting.QueueName.CompareTo(queueName) != 0)
                throw new InvalidOperationException("Workflow " + InstanceId + " has no queue named '" + queueName + "'.");
            HandleExternalEventActivity activity = waiting;
            waiting = null;
            try { activity.Deliver(item); }
            catch (Exception ex) { if (!HandleFault(ex)) return; }
            Run();
        }

        void Run()
        {
            while (frames.Count > 0)
            {
                Frame frame = frames.Peek();
                if (frame.Next >= frame.Composite.Activities.Count)
                {
                    frames.Pop();
                    continue;
                }
                Activity child = frame.Composite.Activities[frame.Next++];
                if (child is FaultHandlersActivity)
                    continue;
                if (child is CompositeActivity && !(child is FaultHandlerActivity))
                {
                    frames.Push(new Frame { Composite = (CompositeActivity)child });
                    continue;
                }
                try
                {
                    if (child.Execute(new ActivityExecutionContext()) == ActivityExecutionStatus.Executing)
                    {
                        waiting = child as HandleExternalEventActivity;
                        if (waiting == null)
                            throw new InvalidOperationException(child.Name + " stays executing but waits for no event.");
                        WorkflowRuntime.OnIdled(this);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (!HandleFault(ex)) return;
                }
            }
            WorkflowRuntime.OnClosed(this, null);
        }

        /// <summary>
        /// Unwinds to the innermost composite whose fault handlers take the exception and runs that
        /// handler in its place; with none, the workflow terminates and the exception is rethrown.
        /// </summary>
        bool HandleFault(Exception ex)
        {
            while (frames.Count > 0)
            {
                Frame frame = frames.Pop();
                FaultHandlerActivity handler = frame.Composite.Activities.OfType<FaultHandlersActivity>()
                    .SelectMany(h => h.Activities.OfType<FaultHandlerActivity>())
                    .FirstOrDefault(h => h.FaultType == null || h.FaultType.IsInstanceOfType(ex));
                if (handler != null)
                {
                    handler.Fault = ex;
                    frames.Push(new Frame { Composite = handler });
                    return true;
                }
            }
            WorkflowRuntime.OnClosed(this, ex);
            // The stub rethrows an unhandled fault to the caller of Start or EnqueueItem.
            // System.Workflow only reports it through WorkflowTerminated.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            return false;
        }
    }
}
