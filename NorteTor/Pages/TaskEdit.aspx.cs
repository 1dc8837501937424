/*
 * SharePoint layouts page that edits one task list item, picked by the List (GUID) and ID
 * query-string values. On load it fills the name boxes from the item. Either button writes the
 * comments, status, login name and e-mail back to that item, then redirects to the Source URL when
 * it is on the same host, or else to the current web. Items are read and written by fixed field
 * GUIDs, so the target list must contain those fields.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace NorteTor.Pages
{
	public class TaskEdit : LayoutsPageBase
	{
		/// <summary>
		/// Field IDs for the item's indexer. A list lacking any of these fields makes reads or
		/// writes of that field fail.
		/// </summary>
		public static readonly Guid
			FLD_GUID_LOGIN_NAME = new Guid("{BD9A6AA7-2256-4c35-B0B5-E84863E8748B}"),
			FLD_GUID_EMAIL_ADDR = new Guid("{fce16b4c-fe53-4793-aaab-b4892e736d15}"),
			FLD_GUID_COMMENTS = new Guid("{9da97a8a-1da5-4a77-98d3-4bc10456e700}"),
			FLD_GUID_FIRSTNAME = new Guid("{4a722dd4-d406-4356-93f9-2550b8f50dd0}"),
			FLD_GUID_MIDDLENAME = new Guid("{418C8D29-6F2E-44c3-8955-2CD7EC3E2151}"),
			FLD_GUID_LASTNAME = new Guid("{C0FA98BA-E49A-4651-8BEB-5012BA57510D}"),
			FLD_GUID_STATUS = new Guid("{c15b34c3-ce7d-490a-b133-3f4de8801b76}");

		public const string 
			QS_LIST = "List",
			QS_ID = "ID",
			QS_RETURNURL = "Source",
			VAL_STATUS_COMPLETED = "Completed",
			VAL_STATUS_DEFERRED= "Deferred";

		protected System.Web.UI.WebControls.Button btnCompleted;
		protected System.Web.UI.WebControls.Button btnDeferred;
		protected System.Web.UI.WebControls.TextBox txtComments;
		protected System.Web.UI.WebControls.TextBox txtLoginName;
		protected System.Web.UI.WebControls.TextBox txtEmailAddress;
		protected System.Web.UI.WebControls.TextBox txtFirstName;
		protected System.Web.UI.WebControls.TextBox txtMiddleName;
		protected System.Web.UI.WebControls.TextBox txtLastName;

		protected override void CreateChildControls()
		{
			// With no List value in the query string the item is null and the boxes keep their
			// markup values.
			SPListItem item = GetListItem(SPContext.Current.Web);
			if (item != null)
			{
				txtFirstName.Text = (string) item[FLD_GUID_FIRSTNAME];
				txtMiddleName.Text = (string) item[FLD_GUID_MIDDLENAME];
				txtLastName.Text = (string) item[FLD_GUID_LASTNAME];
			}
			base.CreateChildControls ();
		}

		protected string _returnUrl = null;
		public string ReturnUrl
		{
			get 
			{
				// An explicitly set value wins. A missing Source, or one on another host or scheme,
				// is replaced by the current web's URL.
				if (_returnUrl != null)
					return _returnUrl;
				string source = Request.QueryString[QS_RETURNURL];
				if (source != null && IsLocalUrl(source))
					return source;
				return SPContext.Current.Web.Url;
 			}
			set{_returnUrl = value;}
		}

		/// <summary>
		/// Resolves url against the current request URL, so a relative "/sites/a" is taken as
		/// local. Absolute URLs pass only if they are http or https and their host and port match
		/// the request's, compared case-insensitively. Unparseable URLs are rejected.
		/// </summary>
		private bool IsLocalUrl(string url)
		{
			Uri target;
			if (!Uri.TryCreate(Request.Url, url, out target))
				return false;
			if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
				return false;
			return String.Equals(target.Authority, Request.Url.Authority, StringComparison.OrdinalIgnoreCase);
		}

		protected void btnCompleted_Click(object sender, System.EventArgs e)
		{
			// The item is saved before the redirect because GoToUrl ends the response.
			SetValues(VAL_STATUS_COMPLETED);
			GoToUrl(ReturnUrl);
		}

		protected void btnDeferred_Click(object sender, System.EventArgs e)
		{
			SetValues(VAL_STATUS_DEFERRED);
			GoToUrl(ReturnUrl);
		}
		
		protected void SetValues (string statusValue)
		{
			// A new site and web are opened from the current web URL and disposed by the using
			// blocks. AllowUnsafeUpdates on both lets item.Update run during this postback. If no
			// item is found, nothing is saved but the caller still redirects.
			using (SPSite siteCollection = new SPSite(SPContext.Current.Web.Url))
			{
				siteCollection.AllowUnsafeUpdates = true;
				using (SPWeb web = siteCollection.OpenWeb())
				{
					web.AllowUnsafeUpdates = true;
					SPListItem item = GetListItem (web);
					if (item != null)
					{
						item[FLD_GUID_COMMENTS] = txtComments.Text;
						item[FLD_GUID_STATUS] = statusValue;
						item[FLD_GUID_LOGIN_NAME] = txtLoginName.Text;
						item[FLD_GUID_EMAIL_ADDR] = txtEmailAddress.Text;
						item.Update ();
					}
				}
			}
		}

		protected SPList GetList (SPWeb web)
		{
			string sList = Request.QueryString[QS_LIST];
			if (String.IsNullOrEmpty(sList))
				return null;

			// A List value that is not a GUID throws FormatException here.
			Guid gList = new Guid(sList);
			return web.Lists[gList];
		}

		protected SPListItem GetListItem (SPWeb web)
		{
			SPList list = GetList(web);
			if (list == null)
				return null;

			string sId = Request.QueryString[QS_ID];
			// A missing or non-numeric ID throws here, so a List without an ID fails rather than
			// returning null.
			int id = int.Parse(sId);
			return list.GetItemById(id);
		}


		protected void GoToUrl(string url)
		{
			try
			{
				// Passing true ends the response, which aborts the thread with the exception
				// caught below.
				Response.Redirect(url, true);
			}
			catch(System.Threading.ThreadAbortException)
			{
				// This redirect throws a ThreadAbortException - catch and ignore it here.
            }
		}
	}
}
