/*
 * Tests for two workflow activities, run through the stub runtime. Each test builds a workflow
 * with WorkflowRuntime.CreateWorkflow, takes the root from GetWorkflowDefinition, and configures
 * the activity on it before calling Start. Because Start runs the whole tree on the calling thread
 * and rethrows an unhandled fault, the asserts right after Start see a finished run, and failures
 * arrive as exceptions. The mail tests send to a local SmtpListener and read back the raw message
 * text and the envelope recipients. The user tests read the result back from a directory server
 * through LDAP and the Directory helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using NorteTor;
using WorkflowTools.Activities;
using Xunit;

namespace Tests
{
    /// <summary>A workflow of one NetSendEmailActivity whose Port is bound to the workflow's SmtpPort.</summary>
    public class MailWorkflow : SequentialWorkflowActivity
    {
        /// <summary>
        /// Set by CreateWorkflow from the "SmtpPort" named argument. Mail's PortProperty has no
        /// stored value: DependencyObject.GetValue sees the binding and reads this property at run
        /// time instead.
        /// </summary>
        public int SmtpPort { get; set; }
        public readonly NetSendEmailActivity Mail = new NetSendEmailActivity();

        public MailWorkflow()
        {
            // ActivityBind finds its target by climbing to the root and comparing the root's Name
            // first. The Activity constructor already gives "MailWorkflow", but it would give a
            // subclass its own type name, and then the binding would fail.
            Name = "MailWorkflow";
            Mail.SetBinding(NetSendEmailActivity.PortProperty, new ActivityBind { Name = "MailWorkflow", Path = "SmtpPort" });
            // Adding the activity sets Mail.Parent through ActivityCollection. The binding needs
            // that parent to climb from Mail up to this root.
            Activities.Add(Mail);
        }
    }

    public class UserWorkflow : SequentialWorkflowActivity
    {
        public readonly CreateUser Create = new CreateUser();
        public UserWorkflow() { Activities.Add(Create); }
    }

    public class NetSendEmailActivityTests
    {
        /// <summary>
        /// CreateWorkflow has already set SmtpPort and run validation when setup gets the live Mail
        /// activity. This is the only moment to configure it, because Start completes the run.
        /// </summary>
        static WorkflowInstance Mail(int port, Action<NetSendEmailActivity> setup)
        {
            WorkflowInstance instance = new WorkflowRuntime().CreateWorkflow(typeof(MailWorkflow), new Dictionary<string, object> { { "SmtpPort", port } });
            setup(((MailWorkflow)instance.GetWorkflowDefinition()).Mail);
            return instance;
        }

        [Fact]
        public void SendsTheMessageWithItsPropertiesOverSmtp()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                List<string> events = new List<string>();
                WorkflowInstance instance = Mail(smtp.Port, mail =>
                {
                    // The defaults are checked before the test replaces them.
                    Assert.Equal("localhost", mail.Host);
                    Assert.Equal(MailPriority.Normal, mail.Priority);
                    mail.Host = "127.0.0.1";
                    mail.To = "nobody@example.com";
                    // The empty item between the semicolons must be skipped, since 537 expects
                    // only the two real CC addresses among the recipients.
                    mail.CC = "Carl <carl@example.com>; ;dora@example.com";
                    // The Bcc address is expected in the envelope (537) but not in the message
                    // text (542).
                    mail.Bcc = "bea@example.com";
                    mail.From = "Boss <boss@example.com>";
                    mail.ReplyTo = "reply@example.com";
                    mail.Sender = "sender@example.com";
                    mail.Subject = "Welcome";
                    mail.Body = "Hello there";
                    mail.Priority = MailPriority.High;
                    mail.Headers = new NameValueCollection { { "X-Hire", "42" } };
                    mail.Attachments = new List<ActivityAttachment> { new ActivityAttachment(new MemoryStream(Encoding.ASCII.GetBytes("form")), "form.txt") };
                    // The handler swaps To, and 537 and 539 expect the new address rather than the
                    // one set above. So the activity must read To after raising MethodInvoking.
                    mail.MethodInvoking += (s, e) => { events.Add("invoking"); ((NetSendEmailActivity)s).To = "Ann Lee <ann@example.com>"; };
                    // The count is taken when MethodInvoked fires. "invoked 1" in 536 shows the
                    // listener already held the message by then.
                    mail.MethodInvoked += (s, e) => events.Add("invoked " + smtp.Messages.Count);
                });
                instance.Start();

                Assert.Equal(new[] { "invoking", "invoked 1" }, events);
                Assert.Equal(new[] { "ann@example.com", "bea@example.com", "carl@example.com", "dora@example.com" }, smtp.Recipients.OrderBy(r => r));
                string message = smtp.Messages.Single();
                // High priority is expected to appear as "X-Priority: 1".
                foreach (string part in new[] { "To: \"Ann Lee\" <ann@example.com>", "From: \"Boss\" <boss@example.com>", "Reply-To: reply@example.com",
                    "Sender: sender@example.com", "Subject: Welcome", "X-Priority: 1", "X-Hire: 42", "text/plain", "Hello there", "form.txt" })
                    Assert.Contains(part, message);
                Assert.DoesNotContain("bea@example.com", message);

                // An HTML body goes as HTML alone; an attachment is the whole of its stream, though written just before.
                MemoryStream written = new MemoryStream();
                // After Write the stream's position is 5, at its end. Expecting the base64 of
                // "notes" at 559 means the activity must send the stream from its start.
                written.Write(Encoding.ASCII.GetBytes("notes"), 0, 5);
                Mail(smtp.Port, mail =>
                {
                    mail.Host = "127.0.0.1";
                    mail.From = "boss@example.com";
                    mail.To = "ann@example.com";
                    mail.Body = "<p>Hello</p>";
                    mail.IsBodyHtml = true;
                    mail.Attachments = new List<ActivityAttachment> { new ActivityAttachment(written, "notes.txt") };
                }).Start();
                // This listener also holds the message from the first run, so the second message
                // is at index 1.
                message = smtp.Messages[1];
                Assert.Contains("text/html", message);
                Assert.DoesNotContain("text/plain", message);
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("notes")), message);
            }
        }

        [Fact]
        public void DoNotSendSendsNothingAndRaisesNoEvent()
        {
            using (SmtpListener smtp = new SmtpListener())
            {
                bool raised = false;
                // The marker is in the body (lower case) in one run and in the subject (mixed
                // case) in the other. Each case alone must stop the send.
                foreach (bool inBody in new[] { true, false })
                {
                    WorkflowInstance instance = Mail(smtp.Port, mail =>
                    {
                        mail.To = "ann@example.com";
                        mail.Body = inBody ? "do_not_send" : "text";
                        mail.Subject = inBody ? "subject" : "Do_Not_Send";
                        mail.MethodInvoking += (s, e) => raised = true;
                        mail.MethodInvoked += (s, e) => raised = true;
                    });
                    instance.Start();
                }
                // Neither event fires on a suppressed send, and 582 shows no recipient ever
                // reached the listener.
                Assert.False(raised);
                Assert.Empty(smtp.Recipients);
            }
        }

        [Fact]
        public void AnUnreachableServerFailsTheRun()
        {
            int port;
            // The port comes from a listener that is disposed at once, so the send is expected to
            // find nothing listening.
            using (SmtpListener closed = new SmtpListener()) port = closed.Port;
            bool invoked = false;
            WorkflowInstance instance = Mail(port, mail =>
            {
                mail.Host = "127.0.0.1";
                mail.From = "boss@example.com";
                mail.To = "ann@example.com";
                mail.Body = "text";
                mail.MethodInvoked += (s, e) => invoked = true;
            });
            // MailWorkflow has no FaultHandlersActivity, so HandleFault finds no handler, raises
            // termination and rethrows the SmtpException out of Start.
            Assert.Throws<SmtpException>(() => instance.Start());
            // A failed send must not raise MethodInvoked.
            Assert.False(invoked);
        }
    }

    public class CreateUserActivityTests
    {
        /// <summary>
        /// The handlers are attached before setup and before Start, so they see every event of the
        /// run. The workflow is returned so that callers can inspect it.
        /// </summary>
        static UserWorkflow Run(Action<CreateUser> setup, List<string> events)
        {
            WorkflowInstance instance = new WorkflowRuntime().CreateWorkflow(typeof(UserWorkflow));
            UserWorkflow workflow = (UserWorkflow)instance.GetWorkflowDefinition();
            workflow.Create.MethodInvoking += (s, e) => events.Add("invoking");
            workflow.Create.MethodInvoked += (s, e) => events.Add("invoked");
            setup(workflow.Create);
            instance.Start();
            return workflow;
        }

        [Fact]
        public void CreatesTheAccountWithWorkflow1sValues()
        {
            string name = Directory.NewName("nh");
            List<string> events = new List<string>();
            Run(create =>
            {
                create.Server = Directory.Server;
                create.OU = Directory.Users;
                create.UserName = name;
                create.Email = name + "@demo.prirevo.com";
                // Each inner array is a name and value pair, and 635 expects displayName to be
                // written.
                create.Attributes = new[] { new[] { "displayName", "New Hire" } };
            }, events);

            Assert.Equal(new[] { "invoking", "invoked" }, events);
            using (LDAP ldap = new LDAP(Directory.Server, Directory.Admin, Directory.AdminPassword))
                Assert.Equal("cn=" + name + "," + Directory.Users, ldap.FindUser(Directory.Users, name), StringComparer.OrdinalIgnoreCase);
            Assert.Equal("New Hire", Directory.Read("cn=" + name + "," + Directory.Users).getAttribute("displayName").StringValue);
            // The default password is the one the settings give the activity.
            new LDAP(Directory.Server, "DEMO\\" + name, Directory.DefaultPassword).Dispose();

            // Groups are found anywhere in the domain, and an account may have no e-mail.
            string other = Directory.NewName("nh"), group = Directory.NewName("grp");
            // The group is created outside the Users container, so CreateUser must search the
            // whole domain to find it.
            string groupDn = Directory.AddGroup(group, "CN=Computers,DC=demo,DC=prirevo,DC=com");
            Run(create =>
            {
                create.Server = Directory.Server;
                create.OU = Directory.Users;
                create.UserName = other;
                // No Email is set, and the run must still succeed.
                create.Groups = new[] { group };
            }, events);
            Assert.Contains("cn=" + other + "," + Directory.Users, Directory.Read(groupDn).getAttribute("member").StringValueArray, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void WithoutServerOUOrNameItCreatesNothingButRaisesBothEvents()
        {
            List<string> events = new List<string>();
            // No UserName is given, and the server cannot be reached. No exception and both events
            // mean the activity never contacts the directory in this case.
            Run(create => { create.Server = "unreachable.invalid:636"; create.OU = Directory.Users; }, events);
            Assert.Equal(new[] { "invoking", "invoked" }, events);
        }

        [Fact]
        public void ADirectoryFailureFailsTheRun()
        {
            List<string> events = new List<string>();
            Assert.ThrowsAny<Exception>(() => Run(create =>
            {
                create.Server = "127.0.0.1:1";
                create.OU = Directory.Users;
                create.UserName = Directory.NewName("nh");
            }, events));
            Assert.Equal(new[] { "invoking" }, events);

            // The admin password is the settings' own.
            string name = Directory.NewName("nh");
            // Settings.DefaultInstance is shared by every test, so the finally restores the real
            // password. The expected throw proves the activity takes the admin password from these
            // settings.
            Settings.DefaultInstance["AdminPassword"] = "wrong";
            try
            {
                Assert.ThrowsAny<Exception>(() => Run(create =>
                {
                    create.Server = Directory.Server;
                    create.OU = Directory.Users;
                    create.UserName = name;
                }, events));
            }
            finally { Settings.DefaultInstance["AdminPassword"] = Directory.AdminPassword; }
        }
    }
}
