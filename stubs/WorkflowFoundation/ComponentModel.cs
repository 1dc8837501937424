// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel): not the engine,
// just enough of it (properties, bindings, events, activity trees) to run this project's workflows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized, Executing, Canceling, Closed, Compensating, Faulting }

    public sealed class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public object DefaultValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        public PropertyMetadata DefaultMetadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return Register(name, propertyType, ownerType, null);
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            object zero = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            // name and ownerType are dropped here, so the object has no Name or OwnerType, which
            // the System.Workflow class exposes.
            return new DependencyProperty { DefaultMetadata = defaultMetadata ?? new PropertyMetadata(zero) };
        }
    }

    /// <summary>Names a member (property or public field) of the activity called Name.</summary>
    public sealed class ActivityBind
    {
        public string Name { get; set; }
        public string Path { get; set; }

        object Target(Activity activity, out PropertyInfo property, out FieldInfo field)
        {
            Activity root = activity;
            while (root.Parent != null) root = root.Parent;
            Activity target = root.Name == Name ? root : root.GetActivityByName(Name);
            if (target == null)
                throw new InvalidOperationException("Activity '" + Name + "' of a binding was not found.");
            property = target.GetType().GetProperty(Path);
            field = property == null ? target.GetType().GetField(Path) : null;
            if (property == null && field == null)
                throw new InvalidOperationException("'" + Name + "' has no member '" + Path + "'.");
            return target;
        }

        public object GetRuntimeValue(Activity activity)
        {
            PropertyInfo property; FieldInfo field;
            object target = Target(activity, out property, out field);
            return property != null ? property.GetValue(target, null) : field.GetValue(target);
        }

        public void SetRuntimeValue(Activity activity, object value)
        {
            PropertyInfo property; FieldInfo field;
            object target = Target(activity, out property, out field);
            if (property != null) property.SetValue(target, value, null);
            else field.SetValue(target, value);
        }
    }

    public abstract class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, ActivityBind> bindings = new Dictionary<DependencyProperty, ActivityBind>();

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            bindings[dependencyProperty] = bind;
        }

        public ActivityBind GetBinding(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            return bindings.TryGetValue(dependencyProperty, out bind) ? bind : null;
        }

        public object GetValue(DependencyProperty dependencyProperty)
        {
            ActivityBind bind = GetBinding(dependencyProperty);
            if (bind != null)
                return bind.GetRuntimeValue((Activity)this);
            object value;
            return values.TryGetValue(dependencyProperty, out value) ? value : dependencyProperty.DefaultMetadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            ActivityBind bind = GetBinding(dependencyProperty);
            if (bind != null)
                bind.SetRuntimeValue((Activity)this, value);
            else
                values[dependencyProperty] = value;
        }

        public void AddHandler(DependencyProperty dependencyEvent, object value)
        {
            values[dependencyEvent] = Delegate.Combine(GetValue(dependencyEvent) as Delegate, (Delegate)value);
        }

        public void RemoveHandler(DependencyProperty dependencyEvent, object value)
        {
            values[dependencyEvent] = Delegate.Remove(GetValue(dependencyEvent) as Delegate, (Delegate)value);
        }
    }

    public sealed class ActivityExecutionContext
    {
        /// <summary>
        /// This stub context has no members. The System.Workflow context offers activities members
        /// such as ExecuteActivity and CloseActivity to run and close children.
        /// </summary>
        internal ActivityExecutionContext() { }
    }

    public class Activity : DependencyObject
    {
        public Activity() { Name = GetType().Name; }
        public string Name { get; set; }
        public CompositeActivity Parent { get; internal set; }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        protected internal void RaiseEvent(DependencyProperty dependencyEvent, object sender, EventArgs e)
        {
            Delegate handlers = GetValue(dependencyEvent) as Delegate;
            if (handlers == null) return;
            try { handlers.DynamicInvoke(sender, e); }
            catch (TargetInvocationException tie) { throw Unwrap(tie); }
        }

        internal static Exception Unwrap(TargetInvocationException tie)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            return tie.InnerException;
        }

        public Activity GetActivityByName(string activityQualifiedName)
        {
            CompositeActivity composite = this as CompositeActivity;
            if (composite == null) return null;
            foreach (Activity child in composite.Activities)
            {
                if (child.Name == activityQualifiedName) return child;
                Activity found = child.GetActivityByName(activityQualifiedName);
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        readonly CompositeActivity owner;
        internal ActivityCollection(CompositeActivity owner) { this.owner = owner; }

        /// <summary>
        /// The stub adds children without checking CanModifyActivities. System.Workflow refuses
        /// such changes unless it is true, which is why workflows here can add children in
        /// constructors without setting it.
        /// </summary>
        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>Runs its children in order (the engine in WorkflowInstance does the running).</summary>
    public class CompositeActivity : Activity
    {
        public CompositeActivity() { Activities = new ActivityCollection(this); }
        public ActivityCollection Activities { get; private set; }
        public bool CanModifyActivities { get; set; }
    }

    public sealed class FaultHandlersActivity : CompositeActivity { }

    public sealed class FaultHandlerActivity : CompositeActivity
    {
        public Type FaultType { get; set; }
        public Exception Fault { get; internal set; }
    }

    public sealed class CorrelationToken
    {
        public string Name { get; set; }
        public string OwnerActivityName { get; set; }
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ActivityValidatorAttribute : Attribute
    {
        public ActivityValidatorAttribute(Type validatorType) { ValidatorTypeName = validatorType.AssemblyQualifiedName; }
        public string ValidatorTypeName { get; private set; }
    }

    public class ValidationManager { }

    public class ValidationError
    {
        /// <summary>
        /// errorNumber is dropped here, while System.Workflow keeps it as ErrorNumber.
        /// </summary>
        public ValidationError(string errorText, int errorNumber) { ErrorText = errorText; }
        public string ErrorText { get; private set; }
    }

    public sealed class ValidationErrorCollection : Collection<ValidationError>
    {
        public ValidationErrorCollection() { }
        public ValidationErrorCollection(IEnumerable<ValidationError> value)
        {
            foreach (ValidationError error in value) Add(error);
        }
    }

    public class ActivityValidator
    {
        public virtual ValidationErrorCollection ValidateProperties(ValidationManager manager, object obj)
        {
            // The stub's base method finds no errors, whereas in System.Workflow it checks the
            // activity's properties.
            return new ValidationErrorCollection();
        }
    }
}
