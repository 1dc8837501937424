/*
 * Provides shared fixtures for the tests: a live directory reached over LDAPS, a loopback SMTP
 * server that records what it receives, a fresh in-memory SharePoint site set up for the new-hire
 * workflow, and a capture of console output. Directory's static constructor copies its credentials
 * into the workflow library's default settings. Because Directory's fields are constants, reading
 * them alone does not run that constructor; only a call to NewName, Read or AddGroup does.
 * NewHireSite.Request installs the HttpContext that helpers under test use to find the current
 * site. SmtpListener and Output change socket or process-wide console state until they are
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NovellLdap = Novell.Directory.Ldap;

namespace Tests
{
    /// <summary>The directory server that scripts/directory.sh starts, as Workflow1 and CreateUser name it.</summary>
    static class Directory
    {
        /// <summary>
        /// Host with port, the domain-qualified admin login, its password, and the password new
        /// accounts are given. Read repeats the host and port as separate literals, so a different
        /// server must be set in both places.
        /// </summary>
        public const string Server = "dc01.example:636", Admin = "DEMO\\Administrator", AdminPassword = "<admin-password>", DefaultPassword = "Welcome-1";
        /// <summary>
        /// Default container for AddGroup and the container in which the account test looks up the
        /// created user.
        /// </summary>
        public const string Users = "CN=Users,DC=demo,DC=prirevo,DC=com";

        /// <summary>NorteTor's settings, which the site has from its web.config: the test host reads no such file.</summary>
        static Directory()
        {
            // Writes into the shared default settings instance, so every later reader in the
            // process sees these values. The constructor runs once, before the first call to
            // NewName, Read or AddGroup.
            NorteTor.Settings.DefaultInstance["AdminPassword"] = AdminPassword;
            NorteTor.Settings.DefaultInstance["DefaultPassword"] = DefaultPassword;
        }

        /// <summary>
        /// Format "N" has no dashes, so the first eight characters are hex digits: prefix "nh"
        /// gives a ten-character name such as nh followed by eight hex digits. This keeps repeated
        /// runs against the same directory from reusing a name.
        /// </summary>
        public static string NewName(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>
        /// Reads one entry by distinguished name over a fresh TLS connection bound as the
        /// administrator. The finally block sends the unbind even when the read throws.
        /// </summary>
        public static NovellLdap.LdapEntry Read(string dn)
        {
            // The callback returns true for every certificate, so the TLS handshake does not fail
            // on the server certificate's chain or name. It sets the process-wide default, not a
            // per-connection setting.
            Mono.Security.Interface.MonoTlsSettings.DefaultSettings.RemoteCertificateValidationCallback = (h, c, ch, e) => true;
            NovellLdap.LdapConnection connection = new NovellLdap.LdapConnection { SecureSocketLayer = true };
            connection.Connect("dc01.example", 636);
            connection.Bind(Admin, AdminPassword);
            try { return connection.Read(dn); }
            finally { connection.SendRequest(new NovellLdap.LdapUnbindRequest(null), null); } // the server closes it: see LdapConnection.Dispose
        }

        /// <summary>
        /// Creates a group whose CN and sAMAccountName are both the given name, under container,
        /// and returns its DN. The name is spliced into the DN exactly as given.
        /// </summary>
        public static string AddGroup(string name, string container = Users)
        {
            // Uses the System.DirectoryServices.Protocols client with Basic authentication, with
            // the domain passed separately in NetworkCredential. The using block disposes the
            // connection when the add returns.
            using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(Server), new NetworkCredential("Administrator", AdminPassword, "DEMO"), AuthType.Basic))
            {
                connection.Bind();
                string dn = "CN=" + name + "," + container;
                // Only objectClass and sAMAccountName are sent. SendRequest throws
                // DirectoryOperationException if the server does not report success, so a refused
                // add never returns a DN.
                connection.SendRequest(new AddRequest(dn, new DirectoryAttribute("objectClass", "group"), new DirectoryAttribute("sAMAccountName", name)));
                return dn;
            }
        }
    }

    /// <summary>A one-message-at-a-time SMTP listener on 127.0.0.1 that keeps what it is sent.</summary>
    sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port. Tests read the chosen number back
        /// through Port instead of using a fixed port.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled from the background thread while tests read it, so each add is made under a lock
        /// on the list itself.
        /// </summary>
        public readonly List<string> Recipients = new List<string>();
        /// <summary>
        /// Each entry is one DATA body with its lines joined by LF, without the terminating dot
        /// line.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        public SmtpListener()
        {
            // The listener must be started before Serve calls AcceptTcpClient and before Port is
            // read, since LocalEndpoint only holds the assigned port after Start.
            listener.Start();
            // Serves on a thread-pool thread so the constructor returns at once. The task is not
            // kept, so Serve ends silently through the exceptions it catches.
            Task.Run(() => Serve());
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Handles one client at a time. Each connection gets the 220 greeting, then each command
        /// line is answered until QUIT or end of stream, after which the next client is accepted.
        /// Commands are not checked for order, so for example DATA with no RCPT is accepted.
        /// </summary>
        void Serve()
        {
            try
            {
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        // The greeting must go out first, because an SMTP client waits for it
                        // before sending its first command.
                        writer.WriteLine("220 localhost");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Commands are matched on their first four characters, upper-cased:
                            // "rcpt to:<name>" gives RCPT. A line shorter than four characters is
                            // used whole, matches no verb and gets 250.
                            string verb = line.Length < 4 ? line : line.Substring(0, 4).ToUpperInvariant();
                            // The recipient is the text after the first '<', with trailing '>'
                            // removed: "RCPT TO:<name>" yields "name". Without a '<', IndexOf
                            // returns -1, so the whole line is kept. RCPT then falls through to
                            // the 250 reply below.
                            if (verb == "RCPT") lock (Recipients) Recipients.Add(line.Substring(line.IndexOf('<') + 1).TrimEnd('>'));
                            // QUIT ends this client's loop. The using blocks then close the
                            // connection, and the outer loop accepts the next client.
                            if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                            // Every other command, including a RCPT that was just recorded, gets a
                            // bare 250.
                            if (verb != "DATA") { writer.WriteLine("250 ok"); continue; }
                            writer.WriteLine("354 go on");
                            List<string> data = new List<string>();
                            while ((line = reader.ReadLine()) != ".") data.Add(line);
                            // The body is stored as read, up to but not including the line that is
                            // exactly "."; lines with a leading dot keep it as received.
                            lock (Messages) Messages.Add(string.Join("\n", data));
                            writer.WriteLine("250 queued");
                        }
                    }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which Serve catches to
        /// end its loop. A client that is already being served is not interrupted.
        /// </summary>
        public void Dispose() { listener.Stop(); }
    }
}

namespace Tests
{
    using System.Text;
    using System.Web;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;

    /// <summary>A new in-memory site with a form library of new-hire forms, a task list, a history list, a user and Workflow1's template.</summary>
    sealed class NewHireSite
    {
        /// <summary>
        /// Fixed id under which the constructor registers Workflow1's template, and by which
        /// Associate and the tests find it again.
        /// </summary>
        public static readonly Guid TemplateId = new Guid("0c4e8f4e-7b8a-4f36-9d0e-3f1f5a0c2b11");
        public readonly SPWeb Web;
        public readonly SPList Forms, Tasks, History;

        public NewHireSite()
        {
            // A random host name gives each NewHireSite its own site collection, so tests in one
            // process do not see each other's lists or users.
            Web = new SPSite("http://sp" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example").OpenWeb();
            // Lists.Add returns the new list's id, which then indexes Lists to get the SPList. The
            // three text fields below are the ones that Workflow1Tests expects to find copied onto
            // the new-hire task.
            Forms = Web.Lists[Web.Lists.Add("New Hires", "New-hire forms", SPListTemplateType.XMLForm)];
            foreach (string field in new[] { "First Name", "Middle Name", "Last Name" })
                Forms.Fields.Add(field, SPFieldType.Text, false);
            Tasks = Web.Lists[Web.Lists.Add("Tasks", "Tasks", SPListTemplateType.Tasks)];
            History = Web.Lists[Web.Lists.Add("Workflow History", "History", SPListTemplateType.WorkflowHistory)];
            // The user that FoldersUsersAndEvents looks up by login name.
            Web.AllUsers.Add("DEMO\\SharePoint", "sharepoint@demo.prirevo.com", "SharePoint", "");
            // Registers Workflow1 under TemplateId so that Associate and CreateWorkflowAssociation
            // can find the template by id.
            Web.WorkflowTemplates.Add(new SPWorkflowTemplate(TemplateId, "New Hire", typeof(NorteTor.Workflow1)));
        }

        /// <summary>
        /// Uploads form as title.xml to the library root and fills the list columns. The default
        /// body is an empty root element in the InfoPath namespace whose LoginAccountName and
        /// EmailAddress attributes the workflow later fills. AFaultIsWrittenToHistory passes other
        /// XML here.
        /// </summary>
        public SPListItem AddForm(string title, string first, string middle, string last, string form = "<my:myFields xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\" my:LoginAccountName=\"\" my:EmailAddress=\"\"/>")
        {
            SPListItem item = Forms.RootFolder.Files.Add(title + ".xml", Encoding.UTF8.GetBytes(form)).Item;
            item["Title"] = title;
            item["First Name"] = first;
            item["Middle Name"] = middle;
            item["Last Name"] = last;
            // Update must follow the field writes, or the values are not saved to the item.
            item.Update();
            return item;
        }

        public SPWorkflowAssociation Associate(string data)
        {
            // Builds the association from the registered template with Tasks and History as its
            // lists. The tests pass an address as data and later find mail sent to it in the
            // captured output.
            SPWorkflowAssociation association = SPWorkflowAssociation.CreateListContentTypeAssociation(Web.WorkflowTemplates[TemplateId], "New Hire", Tasks, History);
            association.AssociationData = data;
            // Returns the association as the list stores it; this is the object the tests pass to
            // StartWorkflow.
            return Forms.AddWorkflowAssociation(association);
        }

        /// <summary>Makes a request to the site the current one, as a page of the site sees it.</summary>
        public void Request(string pathAndQuery)
        {
            // Splits at the first '?' only: "/a.aspx?x=1&y=2" gives the path "/a.aspx" and the
            // query "x=1&y=2". Without a '?', the query is empty.
            string[] parts = pathAndQuery.Split(new[] { '?' }, 2);
            // Replaces HttpContext.Current, so code that reads the current request or its query
            // string sees this site's URL. The response writes into a StringWriter that is never
            // read.
            HttpContext.Current = new HttpContext(new HttpRequest("", Web.Url + parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(new StringWriter()));
        }
    }

    /// <summary>Collects what is written to standard output while it lives.</summary>
    sealed class Output : IDisposable
    {
        /// <summary>
        /// Console.Out as it was at construction, kept so Dispose can restore it. Nested Output
        /// instances must therefore be disposed in reverse order.
        /// </summary>
        readonly TextWriter original = Console.Out;
        readonly StringWriter captured = new StringWriter();
        /// <summary>
        /// From here on, every Console write in the process, from any thread, goes to captured.
        /// This is how tests read the workflow's mail-sent lines.
        /// </summary>
        public Output() { Console.SetOut(captured); }
        public string Text { get { return captured.ToString(); } }
        public void Dispose() { Console.SetOut(original); }
    }
}
