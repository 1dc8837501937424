/*
 * Defines a workflow activity that creates a directory user account. Execute first raises
 * MethodInvoking, so the host workflow's handler can fill inputs such as UserName and Email. If
 * Server, OU and UserName are then all set, it opens an LDAP connection with an admin login whose
 * password comes from Settings, fills in a default password and group list, turns Attributes into
 * a dictionary, and calls LDAP.CreateUser. It then raises MethodInvoked. Every input is a
 * dependency property, so it can be set in workflow designer code or by a handler. Any exception
 * is traced and rethrown.
 */
namespace NorteTor
{
    #region Using Directives
    using System;
    using System.Collections.Generic;

    using System.Web;

    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    #endregion




    /// <summary>
    /// Links this activity to CreateUserValidator for workflow validation. MethodInvoking is the
    /// event the designer picks by default.
    /// </summary>
    [ActivityValidatorAttribute(typeof(CreateUserValidator))]
    [System.ComponentModel.DefaultEvent("MethodInvoking")]
    public class CreateUser : Activity
    {
        #region Dependency Property Declarations
        /// <summary>
        /// These registrations are the keys the event accessors below use with AddHandler and
        /// RemoveHandler, and the keys Execute passes to RaiseEvent.
        /// </summary>
        public static DependencyProperty MethodInvokingEvent = System.Workflow.ComponentModel.DependencyProperty.Register("MethodInvoking", typeof(System.EventHandler), typeof(CreateUser));
        public static DependencyProperty MethodInvokedEvent = System.Workflow.ComponentModel.DependencyProperty.Register("MethodInvoked", typeof(System.EventHandler), typeof(CreateUser));
        /// <summary>
        /// Execute reads these values only after MethodInvoking has fired, so a handler may still
        /// overwrite the values set at design time.
        /// </summary>
        public static DependencyProperty UserNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserName", typeof(System.String), typeof(CreateUser));
        public static DependencyProperty ServerProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Server", typeof(System.String), typeof(CreateUser));
        public static DependencyProperty OUProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OU", typeof(System.String), typeof(CreateUser));
        public static DependencyProperty PasswordProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Password", typeof(System.String), typeof(CreateUser));
        public static DependencyProperty EmailProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Email", typeof(System.String), typeof(CreateUser));
        /// <summary>
        /// When Groups is null at run time, Execute replaces it with a single-entry array holding
        /// "Domain Users".
        /// </summary>
        public static DependencyProperty GroupsProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Groups", typeof(string[]), typeof(CreateUser));
        /// <summary>
        /// Each inner array is a pair: element 0 is the attribute name and element 1 is its value.
        /// An inner array shorter than two throws, and so does a repeated name, because
        /// Dictionary.Add rejects duplicates.
        /// </summary>
        public static DependencyProperty AttributesProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Attributes", typeof(string[][]), typeof(CreateUser));
        #endregion

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "CreateUser";
        }

        public CreateUser()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Handlers run at the very start of Execute, before the Server/OU/UserName check reads any
        /// property.
        /// </summary>
        public event System.EventHandler MethodInvoking
        {
            add
            {
                base.AddHandler(MethodInvokingEvent, value);
            }
            remove
            {
                base.RemoveHandler(MethodInvokingEvent, value);
            }
        }
        /// <summary>
        /// Fires only when no exception was thrown. It also fires when the guard skipped the
        /// directory call.
        /// </summary>
        public event System.EventHandler MethodInvoked
        {
            add
            {
                base.AddHandler(MethodInvokedEvent, value);
            }
            remove
            {
                base.RemoveHandler(MethodInvokedEvent, value);
            }
        }

        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(CreateUser.UserNameProperty)));
            }
            set
            {
                base.SetValue(CreateUser.UserNameProperty, value);
            }
        }

        public string Server
        {
            get
            {
                return ((string)(base.GetValue(CreateUser.ServerProperty)));
            }
            set
            {
                base.SetValue(CreateUser.ServerProperty, value);
            }
        }

        public string OU
        {
            get
            {
                return ((string)(base.GetValue(CreateUser.OUProperty)));
            }
            set
            {
                base.SetValue(CreateUser.OUProperty, value);
            }
        }

        public string Password
        {
            get
            {
                return ((string)(base.GetValue(CreateUser.PasswordProperty)));
            }
            set
            {
                base.SetValue(CreateUser.PasswordProperty, value);
            }
        }

        public string Email
        {
            get
            {
                return ((string)(base.GetValue(CreateUser.EmailProperty)));
            }
            set
            {
                base.SetValue(CreateUser.EmailProperty, value);
            }
        }

        public string[] Groups
        {
            get
            {
                return ((string[])(base.GetValue(CreateUser.GroupsProperty)));
            }
            set
            {
                base.SetValue(CreateUser.GroupsProperty, value);
            }
        }

        public string[][] Attributes
        {
            get
            {
                return ((string[][])(base.GetValue(CreateUser.AttributesProperty)));
            }
            set
            {
                base.SetValue(CreateUser.AttributesProperty, value);
            }
        }

        /// <summary>
        /// Runs synchronously and always finishes in Closed. The only other way out is an
        /// exception.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            try
            {
                // Raised before the guard, so values a handler supplies count in the check below.
                RaiseEvent(CreateUser.MethodInvokingEvent, this, EventArgs.Empty);

                // If any of the three is null or empty, no account is created and nothing reports
                // it. The activity still raises MethodInvoked and closes normally.
                if (!string.IsNullOrEmpty(Server)
                    && !string.IsNullOrEmpty(OU)
                    && !string.IsNullOrEmpty(UserName))
                {
                    using (LDAP ldap = new LDAP(Server, "DEMO\\Administrator", Settings.DefaultInstance.AdminPassword))
                    {
                        // The default is written back into the Password property itself, not into
                        // a local variable, so later reads of this activity see it.
                        if (string.IsNullOrEmpty(Password))
                            Password = Settings.DefaultInstance.DefaultPassword;

                        if (Groups == null)
                            Groups = new string[] { "Domain Users" };

                        // Stays null when Attributes is null, and LDAP.CreateUser receives that
                        // null.
                        Dictionary<string, string> attributes = null;

                        if (Attributes != null)
                        {
                            attributes = new Dictionary<string, string>();

                            foreach (string[] att in Attributes)
                            {
                                attributes.Add(att[0], att[1]);
                            }
                        }


                        // Groups are looked up in the whole domain, the DC= part of the OU, not only in the OU.
                        string domainRoot = OU.Substring(Math.Max(0, OU.IndexOf("DC=", StringComparison.OrdinalIgnoreCase)));
                        // For example, with OU "CN=Users,DC=corp,DC=local", IndexOf returns 9 and
                        // domainRoot becomes "DC=corp,DC=local". If the OU has no "DC=", IndexOf
                        // gives -1, Math.Max turns it into 0, and the whole OU is used.
                        ldap.CreateUser(domainRoot, OU, UserName, Password, Email, AdsUserFlags.NormalAccount, Groups, attributes);
                    }
                }

                RaiseEvent(CreateUser.MethodInvokedEvent, this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace, so the enclosing workflow's fault
                // handlers receive the same exception.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                throw;
            }
            return ActivityExecutionStatus.Closed;

        }
    }
}
