/*
 * Exercises the SharePoint-facing list helpers, the workflow association code and Workflow1
 * itself. xUnit creates a new class instance for each test, so every test gets its own NewHireSite
 * from a field initializer and no lists or associations carry over. Tests that resolve site URLs
 * or read the query string call site.Request first, because the code under test takes them from
 * HttpContext.Current. The Workflow1 tests drive the workflow end to end: starting it writes
 * history, mails through the console and creates a task, and completing the task writes the
 * account into the form and into the directory. The account test therefore needs the directory
 * server to be reachable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using NorteTor.Pages;
using WorkflowTools;
using WorkflowTools.Forms;
using Xunit;
using Utilities = WorkflowTools.Utilities;

namespace Tests
{
    public class ListHelperTests
    {
        /// <summary>
        /// Field initializer: xUnit builds a new instance, and so a new site, for every test.
        /// </summary>
        readonly NewHireSite site = new NewHireSite();

        /// <summary>
        /// Builds a Cities list with one Oslo item and a People contacts list in this order: Ann
        /// (30) and Anders (40) in Oslo, and Bob (20) with no home town. Anders has no Link.
        /// ItemsByUrlLookupAndKeys relies on Ann getting ID 1 and Bob ID 2.
        /// </summary>
        SPList People()
        {
            SPList cities = site.Web.Lists[site.Web.Lists.Add("Cities", "", SPListTemplateType.GenericList)];
            SPListItem oslo = cities.Items.Add();
            oslo["Title"] = "Oslo";
            oslo.Update();
            SPList people = site.Web.Lists[site.Web.Lists.Add("People", "", SPListTemplateType.Contacts)];
            people.Fields.AddLookup("Home Town", cities.ID, false);
            people.Fields.Add("Age", SPFieldType.Integer, false);
            foreach (var person in new[] { new { Name = "Ann", Age = 30, Link = "/docs/a.pdf" }, new { Name = "Bob", Age = 20, Link = "/docs/b.pdf" }, new { Name = "Anders", Age = 40, Link = (string)null } })
            {
                SPListItem item = people.Items.Add();
                item["Title"] = person.Name;
                item["Age"] = person.Age;
                // A lookup value is written as "id;#text". Bob's null leaves his lookup empty,
                // which the IsNull query later selects.
                item["Home Town"] = person.Name == "Bob" ? null : oslo.ID + ";#Oslo";
                item["Link"] = person.Link;
                // Every person gets the same address, so the one-line address check depends only
                // on these three fields.
                item[Utilities.FLD_CONTACT_ADDR] = "1 Main St";
                item[Utilities.FLD_CONTACT_CITY] = "Springfield";
                item[Utilities.FLD_CONTACT_ZIP] = "62701";
                item.Update();
            }
            return people;
        }

        /// <summary>
        /// Titles are returned in the collection's order, so assertions on them also pin the order
        /// the query returns.
        /// </summary>
        static string[] Titles(SPListItemCollection items) { return items.Cast<SPListItem>().Select(i => i.Title).ToArray(); }

        [Fact]
        public void ItemsByUrlLookupAndKeys()
        {
            SPList people = People();
            // The item is found from a display-form URL by its list path and its ID query value;
            // extra query values such as Source do not change the result.
            SPListItem ann = Utilities.GetItemFromUrl(site.Web.Url + "/Lists/People/DispForm.aspx?ID=1&Source=x");
            Assert.Equal("Ann", ann.Title);
            // Follows Ann's lookup to the Cities item. Bob, whose lookup is empty, gives null.
            Assert.Equal("Oslo", Utilities.GetRecordForLookup(ann, "Home Town").Title);
            Assert.Null(Utilities.GetRecordForLookup(people.GetItemById(2), "Home Town"));
            // The expected text pins the exact spacing of address, city and zip, including the two
            // spaces after the comma.
            Assert.Equal("1 Main St Springfield,  62701", Utilities.GetMailingAddressOneLine(ann));

            // Finds the first item whose Title is Ann and returns its Link field.
            Assert.Equal("/docs/a.pdf", Utilities.GetValueFromList(people, "Title", "Ann", "Link"));
            Assert.Null(Utilities.GetItemFromList(people, "Title", "Nobody"));
            // Keys may be typed objects: the integer 40 matches Anders' Age.
            Assert.Equal("Anders", Utilities.GetItemFromList(people, "Age", (object)40).Title);
            // A lookup key given as the id 1 matches both Oslo residents, in insertion order.
            Assert.Equal(new[] { "Ann", "Anders" }, Titles(Utilities.GetItemsFromList(people, "Home Town", (object)1)));
            // Lookup by UniqueId returns the same item instance, as Assert.Same checks.
            Assert.Same(ann, Utilities.GetListItemByGUID(people, ann.UniqueId));
        }

        [Fact]
        public void SeveralKeysAndMatchTypes()
        {
            SPList people = People();
            // Field names, CAML type names and values are parallel arrays whose conditions must
            // all hold. The Lookup key here is matched by its text, Oslo, rather than by its id.
            Assert.Equal(new[] { "Anders" }, Titles(Utilities.GetItemsFromList(people, new[] { "Title", "Age", "Home Town" }, new[] { "Text", "Integer", "Lookup" }, new object[] { "Anders", 40, "Oslo" })));
            // Ann is 30, so Ann with age 40 matches nobody, and the result is an empty collection
            // rather than null.
            Assert.Empty(Titles(Utilities.GetItemsFromList(people, new[] { "Title", "Age" }, new[] { "Text", "Integer" }, new object[] { "Ann", 40 })));
            // A single match type applies to every key: Age > 25 gives Ann (30) and Anders (40).
            Assert.Equal(new[] { "Ann", "Anders" }, Titles(Utilities.GetItemsFromList(people, new[] { "Age" }, new[] { "Integer" }, new object[] { 25 }, CAMLMatchType.Gt)));
            // Leq includes the equal value, so Age <= 30 gives Ann and Bob.
            Assert.Equal(new[] { "Ann", "Bob" }, Titles(Utilities.GetItemsFromList(people, new[] { "Age" }, new[] { "Integer" }, new object[] { 30 }, CAMLMatchType.Leq)));
            // BeginsWith "an" finds Ann and Anders, so the match ignores case.
            Assert.Equal(new[] { "Ann", "Anders" }, Titles(Utilities.GetItemsFromList(people, new[] { "Title" }, new[] { "Text" }, new object[] { "an" }, CAMLMatchType.BeginsWith)));
            // An array of match types gives each key its own: a title containing "o" (only Bob)
            // and a title other than Ann.
            Assert.Equal(new[] { "Bob" }, Titles(Utilities.GetItemsFromList(people, new[] { "Title", "Title" }, new[] { "Text", "Text" }, new object[] { "o", "Ann" },
                new[] { CAMLMatchType.Contains, CAMLMatchType.Neq })));
            // IsNull takes no account of the value passed and selects the items whose lookup is
            // empty, which is only Bob.
            Assert.Equal(new[] { "Bob" }, Titles(Utilities.GetItemsFromList(people, new[] { "Home Town" }, new[] { "Lookup" }, new object[] { "" }, CAMLMatchType.IsNull)));
            // Arrays of different lengths throw ApplicationException.
            Assert.Throws<ApplicationException>(() => Utilities.GetItemsFromList(people, new[] { "Title" }, new[] { "Text", "Text" }, new object[] { "Ann" }));

            // A URL key loses the site's own address, as URL fields keep it site-relative.
            site.Request("/Lists/People/AllItems.aspx");
            // The request set just above makes this site the current one before the query runs.
            // Ann's link matches, while Anders, whose Link is empty, does not.
            Assert.Equal(new[] { "Ann" }, Titles(Utilities.GetItemsFromList(people, new[] { "Link" }, new[] { "URL" }, new object[] { site.Web.Url + "/docs/a.pdf" })));
        }

        [Fact]
        public void LogToHistoryFindsTheListOrContentTypeAssociation()
        {
            // One association on the form library, made through Associate.
            SPWorkflowAssociation onList = site.Associate("hr@demo.prirevo.com");
            // The second association goes on the web's content type 0x0101, with its task and
            // history lists found by name.
            SPWorkflowAssociation onType = WorkflowTools.Forms.Utilities.CreateWorkflowAssociation(site.Web, Guid.Empty, "0x0101", Guid.Empty, "Tasks",
                Guid.Empty, "Workflow History", NewHireSite.TemplateId, "New Hire CT", false, false, true, null, "ct@demo.prirevo.com");
            foreach (SPWorkflowAssociation association in new[] { onList, onType })
            {
                SPListItem form = site.AddForm("Ann", "Ann", "", "Lee");
                // A new SPSite on the same URL reaches the same site, so the workflow sees the
                // lists created here.
                SPWorkflow workflow = new SPSite(site.Web.Url).WorkflowManager.StartWorkflow(form, association, null);
                // Only the properties that LogToHistory is given here are filled. It must still
                // find the template and association ids whether the association sits on the list
                // or on the content type.
                Utilities.LogToHistory(new SPWorkflowActivationProperties { HistoryList = site.History, WorkflowId = workflow.InstanceId, Workflow = workflow,
                    List = site.Forms, Item = form, ItemId = form.ID }, "logged " + association.Name, "data", SPWorkflowHistoryEventType.WorkflowComment);

                // The newest history entry is the last item, the one just logged, because each
                // pass adds one.
                SPListItem entry = site.History.Items.Cast<SPListItem>().Last();
                Assert.Equal("logged " + association.Name, entry["Description"]);
                // Template and association ids are stored as GUID strings in braces; the item is
                // stored as its integer id.
                Assert.Equal("{" + NewHireSite.TemplateId + "}", entry["WorkflowTemplate"]);
                Assert.Equal("{" + association.Id + "}", entry["WorkflowAssociation"]);
                Assert.Equal(form.ID, entry["Item"]);
            }
        }

        [Fact]
        public void FoldersUsersAndEvents()
        {
            // Creates every missing folder along the slash-separated path under the library root.
            Utilities.VerifyMakeFolder(site.Web, site.Forms.RootFolder, "2026/12/hires");
            // A second call on a path that already exists must neither throw nor add anything.
            Utilities.VerifyMakeFolder(site.Web, site.Forms.RootFolder, "2026/12/hires");
            Assert.True(site.Web.GetFolder("New Hires/2026/12").Exists);
            Assert.True(site.Web.GetFolder("New Hires/2026/12/hires").Exists);
            // Nothing outside the given path is created.
            Assert.False(site.Web.GetFolder("New Hires/2027").Exists);

            // The login name matches regardless of case.
            Assert.Equal("SharePoint", Utilities.GetSPUserForLoginName(site.Web, "demo\\sharepoint").Name);
            // A null login gives null, while an unknown login throws SPException.
            Assert.Null(Utilities.GetSPUserForLoginName(site.Web, null));
            Assert.Throws<SPException>(() => Utilities.GetSPUserForLoginName(site.Web, "DEMO\\nobody"));

            SPFile file = site.AddForm("Ann", "Ann", "", "Lee").File;
            // IsEventValid is true the first time a file is seen and false for a repeat shortly
            // after. Once 15.5 seconds have passed the same file is valid again, so the window
            // lasts no longer than that.
            Assert.True(Events.IsEventValid(file));
            Assert.False(Events.IsEventValid(file));
            Thread.Sleep(TimeSpan.FromSeconds(15.5));
            Assert.True(Events.IsEventValid(file));
        }
    }

    public class AssociationTests
    {
        /// <summary>
        /// A control that implements INamingContainer, used as the parent that AddReflectedFields
        /// writes to and LoadFieldsFromFormPost reads from.
        /// </summary>
        sealed class Container : Control, INamingContainer { }

        readonly NewHireSite site = new NewHireSite();

        [Fact]
        public void ListAssociationIsCreatedWithItsListsFoundAndUpdated()
        {
            // Empty ids with the names "NH Tasks" and "NH History" create those two lists, since
            // the site only has Tasks and Workflow History. The flags false, true, true give the
            // start options asserted three lines below.
            SPWorkflowAssociation created = WorkflowTools.Forms.Utilities.CreateWorkflowAssociation(site.Web, site.Forms.ID, null, Guid.Empty, "NH Tasks",
                Guid.Empty, "NH History", NewHireSite.TemplateId, "New Hire", false, true, true, "desc", "hr@demo.prirevo.com");
            Assert.Same(created, site.Forms.WorkflowAssociations[created.Id]);
            Assert.Equal("NH Tasks", site.Web.Lists[created.TaskListId].Title);
            Assert.Equal(SPListTemplateType.WorkflowHistory, site.Web.Lists[created.HistoryListId].BaseTemplate);
            Assert.True(created.AutoStartChange && created.AllowManual && !created.AutoStartCreate);

            site.Request("/_layouts/AssocWrkfl.aspx");
            // On the association page, a second call for the same list and template returns the
            // existing association rather than creating one, so the count stays at one.
            Assert.Same(created, WorkflowTools.Forms.Utilities.GetCreateWorkflowAssociation(site.Forms.ID, null, Guid.Empty, "x", Guid.Empty, "y",
                NewHireSite.TemplateId, "Renamed", false, false, false, null, null, Guid.Empty));
            Assert.Equal(1, site.Forms.WorkflowAssociations.Count);
            // Lookup by association id finds it; a template id that has no association gives null.
            Assert.Same(created, WorkflowTools.Forms.Utilities.GetWorkflowAssociation(site.Web, site.Forms.ID, null, created.Id, Guid.Empty));
            Assert.Null(WorkflowTools.Forms.Utilities.GetWorkflowAssociation(site.Web, site.Forms.ID, null, Guid.Empty, Guid.NewGuid()));

            // Updates the flags, description and data of the association on the list, in place.
            WorkflowTools.Forms.Utilities.UpdateWorkflowAssocData(created, true, false, false, "new", "it@demo.prirevo.com", site.Web, site.Forms.ID, null);
            Assert.Equal("it@demo.prirevo.com", site.Forms.WorkflowAssociations[created.Id].AssociationData);
            // Giving neither a list nor a content type throws ApplicationException.
            Assert.Throws<ApplicationException>(() => WorkflowTools.Forms.Utilities.GetWorkflowAssociation(site.Web, Guid.Empty, null, Guid.Empty, Guid.Empty));
        }

        [Fact]
        public void SiteContentTypeAssociation()
        {
            // With an empty list id and content type 0x01, the association goes on the web's
            // content type of that id. Its lists are the site's Tasks and Workflow History, given
            // by name.
            SPWorkflowAssociation created = WorkflowTools.Forms.Utilities.CreateWorkflowAssociation(site.Web, Guid.Empty, "0x01", Guid.Empty, "Tasks",
                Guid.Empty, "Workflow History", NewHireSite.TemplateId, "New Hire CT", false, false, true, null, "ct@demo.prirevo.com");
            SPContentType item = site.Web.ContentTypes[new SPContentTypeId("0x01")];
            Assert.Same(created, item.WorkflowAssociations[created.Id]);
            // Here the lookup is by template id rather than by association id.
            Assert.Same(created, WorkflowTools.Forms.Utilities.GetWorkflowAssociation(site.Web, Guid.Empty, "0x01", Guid.Empty, NewHireSite.TemplateId));
            WorkflowTools.Forms.Utilities.UpdateWorkflowAssocData(created, false, false, true, null, "new", site.Web, Guid.Empty, "0x01");
            Assert.Equal("new", item.WorkflowAssociations[created.Id].AssociationData);

            // With a list and a content type both given, the association is made on the list, where it is looked up.
            site.Request("/_layouts/AssocWrkfl.aspx");
            SPWorkflowAssociation both = WorkflowTools.Forms.Utilities.GetCreateWorkflowAssociation(site.Forms.ID, "0x0101", site.Tasks.ID, null,
                site.History.ID, null, NewHireSite.TemplateId, "New Hire", false, false, true, null, null, Guid.Empty);
            // Repeating the identical call returns the same association, so posting the same
            // settings twice adds no second one.
            Assert.Same(both, WorkflowTools.Forms.Utilities.GetCreateWorkflowAssociation(site.Forms.ID, "0x0101", site.Tasks.ID, null,
                site.History.ID, null, NewHireSite.TemplateId, "New Hire", false, false, true, null, null, Guid.Empty));
        }

        [Fact]
        public void CreateWorkflowInstanceStartsItOnceAndMapsErrors()
        {
            SPWorkflowAssociation association = site.Associate("hr@demo.prirevo.com");
            SPListItem form = site.AddForm("Ann", "Ann", "M", "Lee");
            // Returns the started instance's id as a string, and the form now has exactly one
            // workflow.
            string id = WorkflowTools.Forms.Utilities.CreateWorkflowInstance(site.Web, site.Forms.ID, form.ID, association.Id, "init");
            Assert.Equal(form.Workflows.Single().InstanceId.ToString(), id);

            // Starting again on the same item while the first instance runs throws SPException,
            // and its message maps to the already-running resource text.
            SPException running = Assert.Throws<SPException>(() => WorkflowTools.Forms.Utilities.CreateWorkflowInstance(site.Web, site.Forms.ID, form.ID, association.Id, null));
            Assert.Equal(SPResource.GetString("WorkflowFailedAlreadyRunningMessage"), WorkflowTools.Forms.Utilities.GetWorkflowSPExceptionMessage(running));
            // The asserted error codes map to resource strings, one code keeps the exception's own
            // message, and any other code, such as 1, gets the generic start-failure text.
            Assert.Equal(SPResource.GetString("ListVersionMismatch"), WorkflowTools.Forms.Utilities.GetWorkflowSPExceptionMessage(new SPException("x", -2130575339)));
            Assert.Equal("own text", WorkflowTools.Forms.Utilities.GetWorkflowSPExceptionMessage(new SPException("own text", -2130575338)));
            Assert.Equal(SPResource.GetString("WorkflowFailedStartMessage"), WorkflowTools.Forms.Utilities.GetWorkflowSPExceptionMessage(new SPException("x", 1)));
        }

        /// <summary>
        /// Wraps LoadFieldsFromFormPost and drops the outputs that these tests do not check.
        /// </summary>
        static void Load(Control page, out Guid listId, out Guid taskListId, out string taskListName, out Guid historyListId, out string historyListName, out bool manual)
        {
            string contentType, name, taskGeneric, historyGeneric;
            Guid workflowId, associationId;
            bool create, change, perm;
            AssociationStatic.LoadFieldsFromFormPost(page, out listId, out contentType, out workflowId, out name, out associationId, out taskGeneric,
                out taskListId, out taskListName, out historyGeneric, out historyListId, out historyListName, out create, out change, out manual, out perm);
        }

        [Fact]
        public void HiddenFieldsRoundTripAndGenericListFields()
        {
            Guid list = Guid.NewGuid(), tasks = Guid.NewGuid(), history = Guid.NewGuid(), listId, taskListId, historyListId;
            string taskListName, historyListName;
            bool manual;

            // The list id comes from the List query value.
            site.Request("/_layouts/AssocWrkfl.aspx?List=" + list);
            Control page = new Container();
            // Writes the association settings onto page as hidden fields. Load then reads them
            // back from the same control, the task list by id and the history list by name.
            AssociationStatic.AddReflectedFields(page, NewHireSite.TemplateId, "New Hire", Guid.Empty, tasks, null, Guid.Empty, "History", false, false, true, false);
            Load(page, out listId, out taskListId, out taskListName, out historyListId, out historyListName, out manual);
            Assert.Equal(list, listId);
            Assert.Equal(tasks, taskListId);
            Assert.Equal("History", historyListName);
            Assert.True(manual);

            // A fresh container has no hidden fields, so the values come from the query. In
            // TaskList the leading "z" is dropped and "+" decodes to a space, while a GUID in
            // HistoryList is read as an id.
            site.Request("/_layouts/AssocWrkfl.aspx?List=" + list + "&TaskList=zNew+Tasks&HistoryList=" + history);
            Load(new Container(), out listId, out taskListId, out taskListName, out historyListId, out historyListName, out manual);
            Assert.Equal("New Tasks", taskListName);
            Assert.Equal(history, historyListId);
            // manual is false here because nothing in this request sets it.
            Assert.False(manual);

            site.Request("/_layouts/AssocWrkfl.aspx?List=" + list + "&HistoryList=bad");
            // A HistoryList value of "bad" cannot be used and throws ApplicationException with
            // this exact message.
            Assert.Equal("Exception processing history list", Assert.Throws<ApplicationException>(() =>
                Load(new Container(), out listId, out taskListId, out taskListName, out historyListId, out historyListName, out manual)).Message);
        }
    }

    public class Workflow1Tests
    {
        readonly NewHireSite site = new NewHireSite();

        /// <summary>
        /// Reads the form's current file content, which the workflow rewrites when the task is
        /// completed.
        /// </summary>
        static string Form(SPListItem item)
        {
            using (StreamReader reader = new StreamReader(item.File.OpenBinaryStream())) return reader.ReadToEnd();
        }

        [Fact]
        public void NewHireRunsFromTheFormToTheAccount()
        {
            // A new login for each run, so the directory account cannot clash with earlier runs.
            // Calling NewName also runs Directory's static constructor before the workflow starts.
            string login = Directory.NewName("nh");
            SPListItem form = site.AddForm("Ann Lee", "Ann", "Marie", "Lee");
            // Console text is captured for the whole run, because the workflow's mail sends show
            // up there.
            using (Output output = new Output())
            {
                // History, mail and task are checked on the very next lines, so StartWorkflow must
                // have run the workflow up to the point where it waits on the task.
                SPWorkflow workflow = new SPSite(site.Web.Url).WorkflowManager.StartWorkflow(form, site.Associate("hr@demo.prirevo.com"), null);

                Assert.Equal("This is my history description", site.History.Items[0]["Description"]);
                Assert.Contains("mail sent: to 'hr@demo.prirevo.com' subject 'VS Workflow message'", output.Text);
                // The first task of the form's "New Hire" workflow carries the names copied from
                // the form's columns.
                SPListItem task = Utilities.GetWorkflowTasks(form, "New Hire")[0];
                Assert.Equal("VS New Hire Ann Lee", task.Title);
                Assert.Equal(new object[] { "Ann", "Marie", "Lee" }, new[] { task[TaskEdit.FLD_GUID_FIRSTNAME], task[TaskEdit.FLD_GUID_MIDDLENAME], task[TaskEdit.FLD_GUID_LASTNAME] });
                Assert.False(workflow.IsCompleted);

                // Setting the login, email and completed status, then calling Update, resumes the
                // workflow. Within that call it writes the values into the form, sends the final
                // mail, removes the task and creates the account.
                task[TaskEdit.FLD_GUID_LOGIN_NAME] = login;
                task[TaskEdit.FLD_GUID_EMAIL_ADDR] = login + "@demo.prirevo.com";
                task[TaskEdit.FLD_GUID_STATUS] = TaskEdit.VAL_STATUS_COMPLETED;
                task.Update();

                XmlDocument document = new XmlDocument();
                document.LoadXml(Form(form));
                // The attributes are read in the InfoPath namespace that AddForm's default body
                // declares.
                Assert.Equal(login, document.DocumentElement.GetAttribute("LoginAccountName", "http://schemas.microsoft.com/office/infopath/2003/myXSD"));
                Assert.Equal(login + "@demo.prirevo.com", document.DocumentElement.GetAttribute("EmailAddress", "http://schemas.microsoft.com/office/infopath/2003/myXSD"));
                Assert.Contains("mail sent: to 'hr@demo.prirevo.com' subject 'Final Email'", output.Text);
                Assert.Equal(0, site.Tasks.Items.Count);
                Assert.True(workflow.IsCompleted);
                // Confirms the account exists in the Users container of the real directory, looked
                // up with the admin credentials.
                using (NorteTor.LDAP ldap = new NorteTor.LDAP(Directory.Server, Directory.Admin, Directory.AdminPassword))
                    Assert.NotNull(ldap.FindUser(Directory.Users, login));
            }
        }

        [Fact]
        public void AFaultIsWrittenToHistory()
        {
            // This body has neither the namespace nor the attributes that the default form
            // carries.
            SPListItem form = site.AddForm("Bob", "Bob", "", "Ray", "<myFields/>");
            SPWorkflow workflow = new SPSite(site.Web.Url).WorkflowManager.StartWorkflow(form, site.Associate("hr@demo.prirevo.com"), null);
            SPListItem task = site.Tasks.Items[0];
            // Updating the task with only a login still moves the workflow on. It ends completed,
            // with the NullReferenceException in the second history entry.
            task[TaskEdit.FLD_GUID_LOGIN_NAME] = "bob";
            task.Update();

            Assert.True(workflow.IsCompleted);
            Assert.Contains("NullReferenceException", (string)site.History.Items[1]["Description"]);
            // The task stays in place when the workflow ends in a fault.
            Assert.Equal(1, site.Tasks.Items.Count);
        }
    }
}
