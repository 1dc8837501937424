/*
 * Association form that stores one text box value as the workflow's association data. On load, it
 * fills the box from an existing association, but only when the box is empty. The button creates
 * or updates the association through the base class and then redirects to the workflow settings
 * page.
 */
namespace NorteTor.Pages
{
    using System;


    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Workflow;
    using WorkflowTools.Pages;

    public class Associate : Association
    {
        protected TextBox txtEmailDestination;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SPWorkflowAssociation objWorkflowAssociation = this.GetAssociation();

            // The empty check keeps a value the user typed across postbacks.
            if (objWorkflowAssociation != null && string.IsNullOrEmpty(txtEmailDestination.Text))
                txtEmailDestination.Text = objWorkflowAssociation.AssociationData;
        }

        /// <summary>
        /// The getter always returns the text box contents, so a value passed to the setter is
        /// stored only in the base class.
        /// </summary>
        public override string AssociationData
        {
            get
            {
                return txtEmailDestination.Text;

            }
            set
            {
                base.AssociationData = value;
            }
        }

        protected void btnAssociate_Click(object sender, EventArgs e)
        {
            base.GetCreateAssociation();

            base.RedirectToWorkflowSettings(SPContext.Current.Web);
        }
    }
}
