/*
 * A workflow activity that builds a System.Net.Mail message from its dependency properties and
 * sends it over SMTP when it executes. Execute first checks that neither Body nor Subject equals
 * the DO_NOT_SEND marker. It then raises MethodInvoking and copies the properties onto a new
 * MailMessage. Address strings become MailAddress objects through SyncAddressCollection or
 * SyncAddress, which both rely on ParseEmailAddress and GetMailAddress. Attachment bytes are
 * wrapped in memory streams that are closed after the send, whether it succeeds or throws.
 * MethodInvoked is raised only after a send that returned, and any exception is traced and
 * rethrown so the workflow runtime sees the fault.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Collections.Specialized;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;

namespace WorkflowTools.Activities
{
    /// <summary>
    /// Each property keeps its value in a registered DependencyProperty, so values set in the
    /// designer or bound by the workflow reach Execute through the getters. Host, Port and Priority
    /// register defaults of localhost, 25 and Normal. The others start as null, false or the enum's
    /// zero value.
    /// </summary>
    [Serializable]
    [ActivityValidator(typeof(NetSendEmailValidator))]
    [DefaultEvent("MethodInvoking")]
    public class NetSendEmailActivity: Activity
    {
        /// <summary>
        /// Marker value: when Body or Subject equals it, ignoring case, Execute sends nothing and
        /// raises neither event, yet still returns Closed.
        /// </summary>
        public const string EMAIL_DO_NOT_SEND = "DO_NOT_SEND";

        public NetSendEmailActivity()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "NetSendEmailActivity";
        }

        /// <summary>
        /// Raised after the activity has decided to send but before any property is copied into the
        /// message, so a handler can still change To, Body, Attachments and the rest, and Execute
        /// uses the changed values.
        /// </summary>
        public event EventHandler MethodInvoking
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
        /// Raised only after SmtpClient.Send returns and the attachment streams are closed; an
        /// exception from the send skips it.
        /// </summary>
        public event EventHandler MethodInvoked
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

        /// <summary>
        /// These registrations back the two event accessors above: AddHandler and RemoveHandler
        /// keep handlers against them, and RaiseEvent in Execute invokes them.
        /// </summary>
        public static DependencyProperty MethodInvokingEvent = System.Workflow.ComponentModel.DependencyProperty.Register("MethodInvoking", typeof(System.EventHandler), typeof(NetSendEmailActivity));
        public static DependencyProperty MethodInvokedEvent = System.Workflow.ComponentModel.DependencyProperty.Register("MethodInvoked", typeof(System.EventHandler), typeof(NetSendEmailActivity));

        public static DependencyProperty HostProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Host", typeof(string), typeof(NetSendEmailActivity), new PropertyMetadata("localhost"));
        public string Host
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.HostProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.HostProperty, value);
            }
        }

        public static DependencyProperty PortProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Port", typeof(int), typeof(NetSendEmailActivity), new PropertyMetadata(25));
        public int Port
        {
            get
            {
                return ((int)(base.GetValue(NetSendEmailActivity.PortProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.PortProperty, value);
            }
        }

        public static DependencyProperty AttachmentsProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Attachments", typeof(System.Collections.Generic.List<ActivityAttachment>), typeof(NetSendEmailActivity));
        public System.Collections.Generic.List<ActivityAttachment> Attachments
        {
            get
            {
                // A null stored value yields a new empty list that is not stored back, so items
                // added to the returned list are not kept; assign a populated list to the property
                // instead.
                List<ActivityAttachment> val = (List<ActivityAttachment>)base.GetValue(NetSendEmailActivity.AttachmentsProperty);
                if (val == null)
                    val = new List<ActivityAttachment>();
                return val;
            }
            set
            {
                base.SetValue(NetSendEmailActivity.AttachmentsProperty, value);
            }
        }

        public static DependencyProperty BccProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Bcc", typeof(string), typeof(NetSendEmailActivity));
        public string Bcc
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.BccProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.BccProperty, value);
            }
        }

        public static DependencyProperty BodyProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Body", typeof(string), typeof(NetSendEmailActivity));
        public string Body
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.BodyProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.BodyProperty, value);
            }
        }


        public static DependencyProperty BodyEncodingProperty = System.Workflow.ComponentModel.DependencyProperty.Register("BodyEncoding", typeof(System.Text.Encoding), typeof(NetSendEmailActivity));
        public System.Text.Encoding BodyEncoding
        {
            get
            {
                return ((System.Text.Encoding)(base.GetValue(NetSendEmailActivity.BodyEncodingProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.BodyEncodingProperty, value);
            }
        }

        public static DependencyProperty CCProperty = System.Workflow.ComponentModel.DependencyProperty.Register("CC", typeof(string), typeof(NetSendEmailActivity));
        public string CC
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.CCProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.CCProperty, value);
            }
        }

        public static DependencyProperty DeliveryNotificationOptionsProperty = System.Workflow.ComponentModel.DependencyProperty.Register("DeliveryNotificationOptions", typeof(System.Net.Mail.DeliveryNotificationOptions), typeof(NetSendEmailActivity));
        public System.Net.Mail.DeliveryNotificationOptions DeliveryNotificationOptions
        {
            get
            {
                return ((System.Net.Mail.DeliveryNotificationOptions)(base.GetValue(NetSendEmailActivity.DeliveryNotificationOptionsProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.DeliveryNotificationOptionsProperty, value);
            }
        }

        public static DependencyProperty FromProperty = System.Workflow.ComponentModel.DependencyProperty.Register("From", typeof(string), typeof(NetSendEmailActivity));
        public string From
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.FromProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.FromProperty, value);
            }
        }

        public static DependencyProperty HeadersProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Headers", typeof(System.Collections.Specialized.NameValueCollection), typeof(NetSendEmailActivity));
        public System.Collections.Specialized.NameValueCollection Headers
        {
            get
            {
                // As with Attachments, a null stored value yields a fresh collection that is not
                // stored back; Execute then sees Count 0 and adds no headers.
                NameValueCollection val = (NameValueCollection)base.GetValue(NetSendEmailActivity.HeadersProperty);
                if (val == null)
                    val = new NameValueCollection();
                return val;
            }
            set
            {
                base.SetValue(NetSendEmailActivity.HeadersProperty, value);
            }
        }

        public static DependencyProperty IsBodyHtmlProperty = System.Workflow.ComponentModel.DependencyProperty.Register("IsBodyHtml", typeof(bool), typeof(NetSendEmailActivity));
        public bool IsBodyHtml
        {
            get
            {
                return ((bool)(base.GetValue(NetSendEmailActivity.IsBodyHtmlProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.IsBodyHtmlProperty, value);
            }
        }

        public static DependencyProperty PriorityProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Priority", typeof(System.Net.Mail.MailPriority), typeof(NetSendEmailActivity), new PropertyMetadata(MailPriority.Normal));
        public System.Net.Mail.MailPriority Priority
        {
            get
            {
                return ((System.Net.Mail.MailPriority)(base.GetValue(NetSendEmailActivity.PriorityProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.PriorityProperty, value);
            }
        }

        public static DependencyProperty ReplyToProperty = System.Workflow.ComponentModel.DependencyProperty.Register("ReplyTo", typeof(string), typeof(NetSendEmailActivity));
        public string ReplyTo
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.ReplyToProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.ReplyToProperty, value);
            }
        }

        public static DependencyProperty SenderProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Sender", typeof(string), typeof(NetSendEmailActivity));
        public string Sender
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.SenderProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.SenderProperty, value);
            }
        }

        public static DependencyProperty SubjectProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Subject", typeof(string), typeof(NetSendEmailActivity));
        public string Subject
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.SubjectProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.SubjectProperty, value);
            }
        }

        public static DependencyProperty SubjectEncodingProperty = System.Workflow.ComponentModel.DependencyProperty.Register("SubjectEncoding", typeof(System.Text.Encoding), typeof(NetSendEmailActivity));
        public System.Text.Encoding SubjectEncoding
        {
            get
            {
                return ((System.Text.Encoding)(base.GetValue(NetSendEmailActivity.SubjectEncodingProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.SubjectEncodingProperty, value);
            }
        }

        public static DependencyProperty ToProperty = System.Workflow.ComponentModel.DependencyProperty.Register("To", typeof(string), typeof(NetSendEmailActivity));
        public string To
        {
            get
            {
                return ((string)(base.GetValue(NetSendEmailActivity.ToProperty)));
            }
            set
            {
                base.SetValue(NetSendEmailActivity.ToProperty, value);
            }
        }

        /// <summary>
        /// Sends synchronously and returns Closed, so the activity finishes in a single step; on
        /// any exception it traces and rethrows instead of returning.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        { 
            try
            {
                // String.Equals with a null Body or Subject returns false, so missing values do
                // not suppress the send at this check.
                if (!String.Equals(Body, EMAIL_DO_NOT_SEND, StringComparison.InvariantCultureIgnoreCase)
                    && !String.Equals(Subject, EMAIL_DO_NOT_SEND, StringComparison.InvariantCultureIgnoreCase))
                {
                    MailMessage msg = new MailMessage();

                    RaiseEvent(MethodInvokingEvent, this, EventArgs.Empty);

                    // Each collection is cleared and refilled from its property string; a null or
                    // empty string leaves that collection empty.
                    SyncAddressCollection(msg.Bcc, Bcc);
                    SyncAddressCollection(msg.CC, CC);
                    SyncAddressCollection(msg.To, To);

                    // Single addresses go through SyncAddress, which keeps the message's current
                    // value when the property is null or empty.
                    // Mono's ReplyTo setter refuses null; an empty ReplyTo keeps the message's
                    // value either way.
                    if (!String.IsNullOrEmpty(ReplyTo))
                        msg.ReplyTo = SyncAddress(msg.ReplyTo, ReplyTo);
                    msg.Sender = SyncAddress(msg.Sender, Sender);
                    msg.From = SyncAddress(msg.From, From);
                    msg.Body = Body;
                    // Setting Body picks an encoding for it; a null BodyEncoding keeps that one, as
                    // Mono's send of a single-part body with attachments refuses a null encoding.
                    if (BodyEncoding != null)
                        msg.BodyEncoding = BodyEncoding;
                    msg.DeliveryNotificationOptions = DeliveryNotificationOptions;
                    msg.IsBodyHtml = IsBodyHtml;
                    msg.Priority = Priority;
                    msg.Subject = Subject;
                    msg.SubjectEncoding = SubjectEncoding;

                    // Headers.Add with a NameValueCollection copies every name and value from the
                    // activity's collection into the message headers.
                    if (Headers.Count > 0)
                    {
                        msg.Headers.Add(Headers);
                    }

                    // Holds every stream handed to an Attachment, so the finally block can close
                    // them all even when adding attachments or sending throws partway through.
                    List<Stream> toClose = new List<Stream>();
                    try
                    {
                        if (Attachments.Count > 0)
                        {
                            AttachmentCollection ac = msg.Attachments;
                            foreach (ActivityAttachment aa in Attachments)
                            {
                                // Each attachment's bytes are wrapped in a new MemoryStream, and
                                // aa.Name is given to Attachment as its name; null Bytes make the
                                // MemoryStream constructor throw ArgumentNullException.
                                MemoryStream ms = new MemoryStream(aa.Bytes);
                                Attachment att = new Attachment(ms, aa.Name);
                                toClose.Add(ms);   // mail does not properly close the memory streams it uses
                                ac.Add(att);
                            }
                        }

                        // A plain body gets a text/plain alternate view built from the same Body, with
                        // 7-bit transfer encoding. Body must be non-null here, otherwise this call
                        // fails. An HTML body gets none: mail clients show the last alternative,
                        // which would be the raw markup.
                        if (!IsBodyHtml)
                        {
                            AlternateView plainView = AlternateView.CreateAlternateViewFromString(Body, new System.Net.Mime.ContentType("text/plain"));
                            plainView.TransferEncoding = System.Net.Mime.TransferEncoding.SevenBit;
                            msg.AlternateViews.Add(plainView);
                        }


                        // A new client for each execution, set up only with the Host and Port
                        // properties.
                        SmtpClient sc = new SmtpClient();
                        sc.Host = Host;
                        sc.Port = Port;

                        // Send blocks until the server accepts the message or throws; an exception
                        // passes through the finally block to the outer catch.
                        sc.Send(msg);
                    }
                    finally
                    {
                        // Runs on success and failure alike, so every attachment stream is closed
                        // once the send attempt is over.
                        if (toClose.Count > 0)
                        {
                            foreach (Stream s in toClose)
                            {
                                s.Close();
                                s.Dispose();
                            }
                        }
                    }

                    RaiseEvent(MethodInvokedEvent, this, EventArgs.Empty);
                }
            }
            catch (Exception exc)
            {
                // The full exception text, stack trace included, goes to the trace listeners; the
                // bare throw then rethrows the same exception with its original stack so the
                // runtime can fault the activity.
                System.Diagnostics.Trace.WriteLine(exc.ToString());
                throw;
            }

            // Reached both after a send and when the DO_NOT_SEND marker skips it.
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>
        /// Replaces the contents of mac with the addresses in a semicolon-separated string, each
        /// part parsed by GetMailAddress so "Name &lt;addr&gt;" parts keep their display name. For
        /// example, "first; ;second" splits into three parts, skips the blank middle one and adds
        /// two addresses.
        /// </summary>
        protected void SyncAddressCollection(System.Net.Mail.MailAddressCollection mac, string addresses)
        {
            mac.Clear();
            if (String.IsNullOrEmpty(addresses))
                return;

            // Only a semicolon after the first character takes the split path; otherwise the whole
            // string is parsed as one address.
            if (addresses.IndexOf(';')> 0)
            {
                char[] splitAt = new char[] {';'};
                string[] splits = addresses.Split(splitAt);
                foreach (string s in splits)
                {
                    // Blank or whitespace-only parts, such as the one after a trailing semicolon,
                    // are skipped; other parts are passed on untrimmed.
                    if (s.Trim().Length == 0)
                        continue;
                    mac.Add(GetMailAddress(s));
                }
            }
            else
            {
                mac.Add(GetMailAddress(addresses));
            }
        }

        /// <summary>
        /// Returns ma unchanged when address is null or empty; otherwise returns a MailAddress
        /// built from the parsed address and display name.
        /// </summary>
        protected System.Net.Mail.MailAddress SyncAddress(System.Net.Mail.MailAddress ma, string address)
        {
            if (String.IsNullOrEmpty(address))
                return ma;

            string email = null, name = null;

            if (ma == null
                || String.IsNullOrEmpty(ma.Address)
                || String.IsNullOrEmpty(ma.DisplayName)
                || String.Compare(ma.Address, email, StringComparison.InvariantCultureIgnoreCase) != 0
                || String.Compare(ma.DisplayName, name, StringComparison.InvariantCultureIgnoreCase) != 0
                )
            {
                ParseEmailAddress(address, ref email, ref name);
                ma = GetMailAddress(email, name);
            }

            return ma;
        }

        /// <summary>
        /// Parses a "Name &lt;addr&gt;" or bare address string and builds the MailAddress; a null
        /// string throws from IndexOf inside ParseEmailAddress.
        /// </summary>
        protected System.Net.Mail.MailAddress GetMailAddress(string address)
        {
            string email = null, name = null;
            ParseEmailAddress(address, ref email, ref name);
            return GetMailAddress(email, name);
        }

        /// <summary>
        /// Throws ApplicationException for a null address; a null or empty displayName builds the
        /// address without one. The MailAddress constructor itself throws FormatException for text
        /// it cannot parse.
        /// </summary>
        protected System.Net.Mail.MailAddress GetMailAddress(string emailAddr, string displayName)
        {
            if (emailAddr == null)
                throw new ApplicationException("Email Address may not be null");

            if (String.IsNullOrEmpty(displayName))
            {
                return new System.Net.Mail.MailAddress(emailAddr);
            }
            else
            {
                return new System.Net.Mail.MailAddress(emailAddr, displayName);
            }
        }

        /// <summary>
        /// Parses out an email address and display name from the format: display name &lt;email addr&gt;
        /// If no "&lt" and "&gt;" values are found, then the value is assumed to be in the email address portion
        /// </summary>
        /// <param name="address"></param>
        /// <param name="emailAddr">can be null</param>
        /// <param name="displayName">can be null</param>
        protected void ParseEmailAddress(string address, ref string emailAddr, ref string displayName)
        {
            // A '<' counts as the start of a bracketed address only when at least one character
            // comes before it.
            int idx1 = address.IndexOf('<');
            if (idx1 > 0)
            {
                int idx2 = address.LastIndexOf('>');
                // Uses the last '>' as the end of the address. For "Ops <box>", idx1 = 4 and idx2
                // = 8, giving displayName "Ops" and emailAddr Substring(5, 3) = "box".
                if (idx2 > idx1)
                {
                    displayName = address.Substring(0, idx1).Trim();
                    emailAddr = address.Substring(idx1 + 1, idx2 - idx1 - 1);
                }
                else
                {
                    // With no '>' after the '<', the text before '<' becomes the address, and
                    // everything from '<' on, bracket included, becomes the display name.
                    emailAddr = address.Substring(0, idx1);
                    displayName = address.Substring(idx1);
                }
            }
            else
            {
                // No usable '<': the whole string is the address, and any displayName passed in is
                // cleared.
                emailAddr = address;
                displayName = null;
            }
        }
    }
}
