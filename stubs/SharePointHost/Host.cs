// Stand-in for the SharePoint farm that loads NorteTor: seeds one site collection when the
// application starts and gives the library's pages and web parts their smallest callers.
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using WorkflowTools.WebParts;

namespace SharePointHost
{
    public class Global : HttpApplication
    {
        public static readonly Guid NewHireTemplateId = new Guid("6d4c2f8e-1a3b-4c5d-8e9f-0a1b2c3d4e5f");

        /// <summary>Seeds the site at NORTETOR_SITE_URL: new-hire forms, tasks, history, a user and Workflow1's template.</summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            SPWeb web = new SPSite(Environment.GetEnvironmentVariable("NORTETOR_SITE_URL")).OpenWeb();
            SPList forms = web.Lists[web.Lists.Add("New Hires", "New-hire forms", SPListTemplateType.XMLForm)];
            foreach (string field in new[] { "First Name", "Middle Name", "Last Name" })
                forms.Fields.Add(field, SPFieldType.Text, false);
            web.Lists.Add("Tasks", "Workflow tasks", SPListTemplateType.Tasks);
            web.Lists.Add("Workflow History", "Workflow history", SPListTemplateType.WorkflowHistory);
            web.AllUsers.Add("DEMO\\SharePoint", "sharepoint@demo.prirevo.com", "SharePoint", "");
            web.WorkflowTemplates.Add(new SPWorkflowTemplate(NewHireTemplateId, "New Hire", typeof(NorteTor.Workflow1)));
            foreach (string[] hire in new[] { new[] { "Ann", "Marie", "Lee" }, new[] { "Bob", "", "Ray" } })
            {
                SPListItem item = forms.RootFolder.Files.Add(hire[0] + ".xml", Encoding.UTF8.GetBytes(
                    "<my:myFields xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD\" my:LoginAccountName=\"\" my:EmailAddress=\"\"/>")).Item;
                item["Title"] = hire[0] + " " + hire[2];
                item["First Name"] = hire[0];
                item["Middle Name"] = hire[1];
                item["Last Name"] = hire[2];
                item.Update();
            }
        }
    }

    /// <summary>
    /// The site's home: its lists, as links to the pages that work on them. The form that opens
    /// NorteTor's association page posts what SharePoint's add-workflow page would, the web's form
    /// digest included.
    /// </summary>
    public class Home : System.Web.UI.Page
    {
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            SPWeb web = SPContext.Current.Web;
            SPList forms = null, tasks = null, history = null;
            foreach (SPList list in web.Lists)
            {
                if (list.BaseTemplate == SPListTemplateType.XMLForm) forms = list;
                if (list.BaseTemplate == SPListTemplateType.Tasks) tasks = list;
                if (list.BaseTemplate == SPListTemplateType.WorkflowHistory) history = list;
            }
            StringWriter digest = new StringWriter();
            new FormDigest().RenderControl(new System.Web.UI.HtmlTextWriter(digest));
            StringBuilder html = new StringBuilder("<html><head><title>New hires</title></head><body><h1>New hires</h1>");
            html.AppendFormat("<form method='post' action='/_layouts/NorteTor/Associate.aspx?List={0}'>{1}", forms.ID, digest)
                .AppendFormat("<input type='hidden' name='WorkflowDefinition' value='{0}'/><input type='hidden' name='WorkflowName' value='New Hire'/>", Global.NewHireTemplateId)
                .AppendFormat("<input type='hidden' name='TaskList' value='{0}'/><input type='hidden' name='HistoryList' value='{1}'/>", tasks.ID, history.ID)
                .Append("<input type='hidden' name='AllowManual' value='ON'/><input type='submit' value='Add a workflow'/></form>")
                .AppendFormat("<p><a href='/_layouts/AssociationWebPart.aspx?List={0}&amp;WorkflowDefinition={1}&amp;WorkflowName=New+Hire+(web+part)&amp;TaskList={2}&amp;HistoryList={3}&amp;AllowManual=ON'>Add a workflow (web part)</a></p>",
                    forms.ID, Global.NewHireTemplateId, tasks.ID, history.ID);
            html.Append("<h2>Forms</h2><ul>");
            foreach (SPListItem item in forms.Items)
            {
                XmlDocument form = new XmlDocument();
                form.Load(item.File.OpenBinaryStream());
                html.AppendFormat("<li>{0}: login '{1}', e-mail '{2}'", Encode(item.Title), Encode(form.DocumentElement.GetAttribute("LoginAccountName", form.DocumentElement.NamespaceURI)),
                    Encode(form.DocumentElement.GetAttribute("EmailAddress", form.DocumentElement.NamespaceURI)));
                foreach (SPWorkflowAssociation association in forms.WorkflowAssociations)
                    foreach (string page in new[] { "StartWorkflow", "StartWebPart" })
                        html.AppendFormat(" <a class='{0}' href='/_layouts/{0}.aspx?List={1}&amp;ID={2}&amp;TemplateId={3}&amp;Source=/'>{0} '{4}'</a>", page, forms.ID, item.ID, association.Id, Encode(association.Name));
            }
            html.Append("</ul><h2>Tasks</h2><ul>");
            foreach (SPListItem task in tasks.Items)
                html.AppendFormat("<li><a class='task' href='/_layouts/NorteTor/TaskEdit.aspx?List={0}&amp;ID={1}&amp;Source=/'>{2}</a></li>", tasks.ID, task.ID, Encode(task.Title));
            html.Append("</ul><h2>History</h2><ul>");
            foreach (SPListItem entry in history.Items)
                html.AppendFormat("<li>{0}</li>", Encode((string)entry["Description"]));
            writer.Write(html.Append("</ul></body></html>"));
        }

        static string Encode(string text) { return HttpUtility.HtmlEncode(text); }
    }

    /// <summary>The instantiation page: its button starts the workflow and goes back to Source.</summary>
    public class StartWorkflow : WorkflowTools.Pages.Instantiation
    {
        protected void btnStart_Click(object sender, EventArgs e)
        {
            CreateWorkflowInstanceAndRedirect(null);
        }
    }

    /// <summary>The association web part for Workflow1's template.</summary>
    public class NewHireAssociationWebPart : AssociationWebPart
    {
        public override Guid WorkflowTemplateId { get { return Global.NewHireTemplateId; } }

        /// <summary>After the library has saved the association: writes it to the site's log.</summary>
        protected override void PostAssociationActions()
        {
            Console.WriteLine("[host] association saved: " + _associationName);
        }
    }
}
