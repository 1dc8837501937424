using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace WorkflowTools
{
    /// <summary>
    /// Static helpers for list lookups, CAML query building, URL and querystring parsing, folder
    /// creation and workflow history entries. The private constructor stops instances from being
    /// made.
    /// </summary>
    public class Utilities
    {
        // Since you can reference literals from here, lets create some with the
        // exact label from Share Point 2007 or 2010 to sample values from that list style.
        // This reduces magic literals and should prevent issue if the location changes 
        // we only fix it here.
        public const String FLD_CONTACT_ADDR = "Address";
        public const String FLD_CONTACT_CITY = "City";
        public const String FLD_CONTACT_STATE = "State/Province";
        public const String FLD_CONTACT_ZIP = "ZIP/Postal Code";

        private Utilities()
        { }

        /// <summary>
        /// This is a webpart helper. Give me a URL to your list and I'll 
        /// retrieve the SPListItem that corresponds with the ID clause
        /// of the querystring. A decent way to find a test object to use 
        /// against.
        /// </summary>
        /// <param name="fullUrl">The URL out of your address bar when looking at a view</param>
        /// <returns></returns>
        public static SPListItem GetItemFromUrl(string fullUrl)
        {
            SPListItem item = null;
            SPSite site = null;
            SPWeb web = null;
            SPList list = null;

            try
            {
                site = new SPSite(fullUrl);
                web = site.OpenWeb();
                // Strips the web URL from the front. This assumes the URL passed in begins with
                // web.Url exactly, or Substring throws.
                string relativeUrl = fullUrl.Substring(web.Url.Length);
                // Everything before the querystring, or all of it when there is none. The value
                // is never read afterwards.
                string relativeListUrl = relativeUrl.Substring(0,
                     (relativeUrl + '?').IndexOf('?'));

                // The whole URL, querystring included, goes to GetListFromUrl, not the relative
                // one worked out above.
                list = web.GetListFromUrl(fullUrl);
                string id = GetQueryStringValue(fullUrl, "ID");
                if (id != null)
                {
                    // int.Parse throws on a non-numeric ID. With no ID parameter the method
                    // returns null.
                    item = list.GetItemById(int.Parse(id));
                }
            }
            finally
            {
                // A returned item still needs its web and site, so they stay open for the caller,
                // who disposes item.ParentList.ParentWeb and its site when done with the item.
                if (web != null && item == null)
                {
                    web.Close();
                    web.Dispose();
                }
                if (site != null && item == null)
                {
                    site.Close();
                    site.Dispose();
                }
            }
            return item;
        }

        /// <summary>
        /// Method to get and SPListItem for the value in a Lookup field
        /// </summary>
        /// <param name="item">The item containing the lookup field.</param>
        /// <param name="field">The lookup field name.</param>
        /// <returns>An SPListItem from the list referenced in the lookup field.</returns>
        public static SPListItem GetRecordForLookup(SPListItem item, string field)
        {
            SPList sourceList = item.ParentList;
            SPWeb web = sourceList.ParentWeb;

            SPFieldLookup fld = (SPFieldLookup)sourceList.Fields[field];
            // LookupList holds the target list's GUID as a string. It is resolved against the
            // source list's own web.
            SPList lookedUpList = web.Lists[new Guid(fld.LookupList)];

            string val = (string)item[field];
            if (!string.IsNullOrEmpty(val))
            {
                // A lookup value is stored as "id;#text", for example "12;#Widget", so the id is
                // the part before the first ';'. A value with no ';' makes Substring throw.
                int sepLoc = val.IndexOf(';');
                string id = val.Substring(0, sepLoc);
                int idInt = int.Parse(id);

                return lookedUpList.GetItemById(idInt);
            }
            else
                return null;
        }

        /// <summary>
        /// This retrieves the value of a parameter in a querystring from a URL
        /// </summary>
        /// <param name="fullUrl">The URL</param>
        /// <param name="name">The parameter name in the querystring</param>
        /// <returns>The value for the parameter you selected</returns>
        public static string GetQueryStringValue(string fullUrl, string name)
        {
            if (String.IsNullOrEmpty(fullUrl) || String.IsNullOrEmpty(name))
                return null;

            int iqsLoc = fullUrl.IndexOf('?');
            if (iqsLoc < 0) return null;
            // A leading '&' is added so the first parameter matches "&name=" in the same way as
            // the rest. For "a?x=1&ID=7", query is "&x=1&ID=7".
            string query = "&" + fullUrl.Substring(iqsLoc + 1);

            string pair = "&" + name + "=";
            int parLoc = query.IndexOf(pair);
            if (parLoc < 0) return null;
            // The search begins after the matched '&' so the next separator is found. In
            // "&x=1&ID=7&y=2", parLoc is 4 and endLoc is 9, giving "7". The match is
            // case-sensitive and the value is not URL-decoded.
            int endLoc = query.IndexOf('&', parLoc + 1);
            string val = null;
            if (endLoc > 0)
            {
                val = query.Substring(parLoc + name.Length + 2,
                    endLoc - name.Length - 2 - parLoc);
            }
            else
            {
                val = query.Substring(parLoc + name.Length + 2);
            }

            return val;
        }

        /// <summary>
        /// SharePoint 2010 stores URL fields in the list data in a different format.
        /// This will parse the LINK from the data value.
        /// </summary>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        public static string GetLinkFromUrlField(string fieldValue)
        {
            if (fieldValue == null) return null;
            int linkLoc = fieldValue.IndexOf(",");
            if (linkLoc < 0) return null;

            return fieldValue.Substring(0, linkLoc);
        }

        /// <summary>
        /// SharePoint 2010 stores URL fields in the list data in a different format.
        /// This will parse the DESCRIPTION from the data value.
        /// </summary>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        public static string GetDescriptionFromUrlField(string fieldValue)
        {
            if (fieldValue == null) return null;
            // With no comma, descLoc is -1 and the whole value comes back as the description.
            int descLoc = fieldValue.IndexOf(",");

            return fieldValue.Substring(descLoc + 1);
        }

        /// <summary>
        /// Pass in a list, key name and key value and we'll spit back the value. 
        /// Obviously this will only work for one list item but it is a method to 
        /// simplify retrieving lookup values.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string GetValueFromList(SPList list, string keyName,
            string keyValue, string fieldName)
        {

            SPListItem item = GetItemFromList(list, keyName, keyValue);
            if (item != null)
            {
                return (string)item[fieldName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieve an item collection from a list based on a single equals clause
        /// </summary>
        /// <param name="list">The list to operate on</param>
        /// <param name="keyName">The SharePoint field to filter against</param>
        /// <param name="keyValue">The value for the field being filtered against</param>
        /// <returns>Returns all items found in the list</returns>
        public static SPListItemCollection GetItemsFromList(SPList list,
            string keyName, object keyValue)
        {
            SPQuery query = new SPQuery();

            string fieldType = "Text";
            string includeLookupIds = string.Empty;
            // The key must be the field's internal name. An unknown name makes keyField null, and
            // reading its Type then throws.
            SPField keyField = list.Fields.GetFieldByInternalName(keyName);
            if (keyField.Type == SPFieldType.Lookup)
            {
                // Lookup keys are compared by item id, not by the shown text, so the value passed
                // in should be the id.
                includeLookupIds = " LookupId='TRUE'";
                fieldType = "Lookup";
            }

            query.Query = string.Format(
                "<Where><Eq><FieldRef Name='{0}'{1}/><Value Type='{2}'>{3}</Value></Eq></Where>",
                keyName, includeLookupIds, fieldType, System.Security.SecurityElement.Escape(Convert.ToString(keyValue)));
            SPListItemCollection items = list.GetItems(query);
            return items;
        }

        public static SPListItemCollection GetItemsFromList(SPList list,
            string keyName, string keyValue)
        {
            SPQuery query = new SPQuery();
            query.Query = string.Format(
                "<Where><Eq><FieldRef Name='{0}'/><Value Type='Text'>{1}</Value></Eq></Where>",
                keyName, System.Security.SecurityElement.Escape(keyValue));
            SPListItemCollection items = list.GetItems(query);
            return items;
        }

        /// <summary>
        /// Takes a workflow item. The workflow's tasklist and joins them.
        /// </summary>
        /// <param name="wfItem"></param>
        /// <param name="associationName"></param>
        /// <returns>A collection of workflow tasks</returns>
        public static SPListItemCollection GetWorkflowTasks(SPListItem wfItem, string associationName)
        {
            SPWorkflow myItemsWorkflow = null;

            foreach (SPWorkflow wf in wfItem.Workflows)
            {
                if (string.Compare(wf.ParentAssociation.Name, associationName) == 0)
                {
                    myItemsWorkflow = wf;
                    break;
                }
            }

            if (myItemsWorkflow == null) return null;

            // Only get tasks for our workflow.
            // This probably guarantees a maximum of one task is returned
            string[] keyNames = { "WorkflowItemId", "WorkflowName", "WorkflowListId" };
            string[] keyTypes = { "Integer", "Text", "Text" };
            object[] keyValues = { wfItem.ID, associationName, wfItem.ParentList.ID };
            return GetItemsFromList(myItemsWorkflow.TaskList, keyNames, keyTypes, keyValues);
        }

        /// <summary>
        /// Call this to query a list for a record when you have 2 or more 
        /// pieces of data.
        /// 
        /// This is somewhat similar to the old M:GetItemFromList using the same
        /// list and key names, but we need to specify the key types.
        /// </summary>
        /// <param name="list">The list with the value you want.</param>
        /// <param name="keyNames">Names of the keys to look against</param>
        /// <param name="keyTypes">Type of the key to look against</param>
        /// <param name="keyValues">Value of the key to use on the filter</param>
        /// <returns></returns>
        public static SPListItemCollection GetItemsFromList(SPList list,
            string[] keyNames, string[] keyTypes, object[] keyValues, CAMLMatchType[] match)
        {
            StringBuilder builder = new StringBuilder();

            // All three array must be the same length
            if (keyNames.Length != keyTypes.Length || keyNames.Length != keyValues.Length)
                throw new ApplicationException("The length of the three arrays must be the same");

            builder.Append("<Where>");

            // CAML <And> takes exactly two children, so n keys need n-1 opening <And> tags up
            // front.
            for (int i = 1; i < keyNames.Length; i++)
            {
                builder.Append("<And>");
            }

            for (int i = 0; i < keyNames.Length; i++)
            {
                string q = CAMLQueryFixUp(keyTypes[i], Convert.ToString(keyValues[i]));
                builder.Append("<").Append(match[i].ToString()).Append(">");
                builder.Append("<FieldRef Name='").Append(keyNames[i]).Append("'/>");
                builder.Append("<Value Type='").Append(keyTypes[i]).Append("'>");
                builder.Append(System.Security.SecurityElement.Escape(q)).Append("</Value>");
                builder.Append("</").Append(match[i].ToString()).Append(">");
                // Each key after the first closes one <And>. For 3 keys this gives
                // And(And(k0,k1),k2).
                if (i != 0) builder.Append("</And>");
            }
            builder.Append("</Where>");

            SPQuery query = new SPQuery();
            query.Query = builder.ToString();
            SPListItemCollection items = list.GetItems(query);
            return items;
        }

        /// <summary>
        /// URL fields were some of the only fields to actually need this client button. Their value
        /// returned a site relative link instead of the full URL. Which we do not want in the case of workflows. 
        ///  
        /// We're forced to match potential portion of the URL and model it as we build queries.
        /// 
        /// This method has been tested to correct the issue with URL fields. It may also address the issue with 
        /// the Person item. Further testing is needed.
        /// </summary>
        /// <param name="keyType"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        protected static string CAMLQueryFixUp(string keyType, string keyValue)
        {
            // keyType must be a CAMLFieldType name; any other value makes Enum.Parse throw.
            CAMLFieldType type = (CAMLFieldType)
                Enum.Parse(typeof(CAMLFieldType), keyType);

            if (type == CAMLFieldType.URL)
            {
                // Needs SPContext.Current, so URL keys only work inside a web request.
                SPSite site = SPContext.Current.Site;
                SPWebApplication app = site.WebApplication;
                SPAlternateUrlCollection urls = app.AlternateUrls;

                foreach (SPAlternateUrl url in urls)
                {
                    if (string.Compare(url.IncomingUrl, 0,
                        keyValue, 0,
                        url.IncomingUrl.Length, true) == 0)
                    {
                        keyValue = keyValue.Substring(url.IncomingUrl.Length);
                    }
                }
            }
            return keyValue;
        }

        /// <summary>
        /// When you have other criteria beyond equals you can use this option. 
        /// </summary>
        /// <param name="list"></param>
        /// <param name="keyNames"></param>
        /// <param name="keyTypes"></param>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public static SPListItemCollection GetItemsFromList(SPList list,
            string[] keyNames, string[] keyTypes, object[] keyValues, CAMLMatchType match)
        {
            CAMLMatchType[] matchTypes = new CAMLMatchType[keyNames.Length];
            for (int i = 0; i < keyNames.Length; i++)
            {
                matchTypes[i] = match;
            }
            return GetItemsFromList(list, keyNames, keyTypes, keyValues, matchTypes);
        }

        /// <summary>
        /// When you know you want equals clauses and wish this to have been overloaded
        /// or able to default the parameter.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="keyNames"></param>
        /// <param name="keyTypes"></param>
        /// <param name="keyValues"></param>
        /// <returns></returns>
        public static SPListItemCollection GetItemsFromList(SPList list,
            string[] keyNames, string[] keyTypes, object[] keyValues)
        {
            return GetItemsFromList(list, keyNames, keyTypes, keyValues, CAMLMatchType.Eq);
        }

        public static SPListItem GetItemFromList(SPList list,
            string keyName, string keyValue)
        {
            SPListItemCollection items =
                Utilities.GetItemsFromList(list,
                    keyName, keyValue);
            if (items != null && items.Count > 0)
            {
                // Only the first match is returned when several items share the key value.
                return items[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Capturing Guids is so easy you'll want to use this. Also, since GUID is
        /// a field and is reserved, this will call it by the right name.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemGuid"></param>
        /// <returns></returns>
        public static SPListItem GetListItemByGUID(SPList list,
            Guid itemGuid)
        {
            // Matches the item's GUID field against the Guid's default "D" string form.
            return Utilities.GetItemFromList(list,
                "GUID", itemGuid.ToString());
        }

        public static SPListItem GetItemFromList(SPList list,
            string keyName, object keyValue)
        {
            SPListItemCollection items =
                Utilities.GetItemsFromList(list,
                    keyName, keyValue);
            if (items != null && items.Count > 0)
            {
                return items[0];
            }
            else
            {
                return null;
            }
        }

        public static string SerializeDictionary(Dictionary<string, string> dict)
        {
            StringBuilder buffer = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in dict)
            {
                buffer.Append(HttpUtility.UrlEncode(kvp.Key)).Append('=')
                    .Append(HttpUtility.UrlEncode(kvp.Value)).Append('&');
            }
            // Drops the trailing '&'. An empty dictionary serializes to "".
            if (buffer.Length > 0)
                buffer.Remove(buffer.Length - 1, 1);

            return buffer.ToString();
        }

        public static Dictionary<string, string> DeserializeDictionary(string dictString)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            char[] amp = { '&' };
            // Empty pairs are skipped, so "" (an empty dictionary) gives an empty one. Duplicate
            // keys make Add throw.
            string[] keyVals = dictString.Split(amp, StringSplitOptions.RemoveEmptyEntries);
            char[] eq = { '=' };
            foreach (string keyVal in keyVals)
            {
                string[] pairs = keyVal.Split(eq);

                dict.Add(HttpUtility.UrlDecode(pairs[0]), HttpUtility.UrlDecode(pairs[1]));
            }

            return dict;
        }

        public static string ChangeFileName(string fileName, string renameTo)
        {
            int fileLoc = fileName.LastIndexOf('.');
            // An extension is kept only when the dot is neither the first nor the last character.
            // "a.txt" renamed to "b" gives "b.txt", while ".cfg" gives "b".
            if (fileLoc > 0 && fileLoc != fileName.Length - 1)
            {
                string newFileLoc = renameTo + fileName.Substring(fileLoc);
                return newFileLoc;
            }
            else
            {
                return renameTo;
            }
        }

        public static void VerifyMakeFolder(SPWeb web, SPFolder root, string folderString)
        {
            char[] folderSeps = { '/' };
            string[] folders = folderString.Split(folderSeps);
            // Check for extraneous nesting of folders
            if (folders.Length > 1)
            {
                string cumulativeString = string.Empty;
                // Creates each level in turn, for example "a", then "a/b", then "a/b/c", so
                // parents exist before their children.
                for (int i = 0; i < folders.Length; i++)
                {
                    cumulativeString += folders[i];
                    VerifyMakeFolderPriv(web, root, cumulativeString);
                    cumulativeString += '/';
                }
            }
            else
            {
                VerifyMakeFolderPriv(web, root, folderString);
            }
        }

        private static void VerifyMakeFolderPriv(SPWeb web, SPFolder root, string folderString)
        {
            string siteRelative = root.Url + '/' + folderString;
            SPFolder nested = web.GetFolder(siteRelative);
            // Existing folders are left as they are, so calling this again does not fail.
            if (nested.Exists) return;

            web.Folders.Add(siteRelative);
        }

        //Get the mailing address of an SP Item 
        public static string GetMailingAddressOneLine(SPListItem item)
        {
            StringBuilder bldr = new StringBuilder();

            // A null field appends nothing, so missing parts leave bare separators behind, such as
            // " , ".
            bldr.Append(item[FLD_CONTACT_ADDR]).Append( ' ');
            bldr.Append(item[FLD_CONTACT_CITY]).Append( ", ");
            bldr.Append(item[FLD_CONTACT_STATE]).Append( ' ');

            bldr.Append(item[FLD_CONTACT_ZIP]);
            return bldr.ToString();

        }

        public static void LogToHistory (SPWorkflowActivationProperties workflowProperties, string message, string otherData, SPWorkflowHistoryEventType evtType)
        {
            SPList myHistoryList = workflowProperties.HistoryList;
            SPListItem myHistoryItem = myHistoryList.Items.Add();

            // update history entry
            myHistoryItem["WorkflowInstance"] = '{' + workflowProperties.WorkflowId.ToString() + '}';
            myHistoryItem["WorkflowAssociation"] = '{' + workflowProperties.Workflow.AssociationId.ToString() + '}';

            // The assocation should either be on the list our on the content type. Otherwise
            // how did we happen?
            SPWorkflowAssociation assoc = workflowProperties.List.WorkflowAssociations[workflowProperties.Workflow.AssociationId];
            // A content-type association is not in the list's collection, so the item's content
            // type is checked next. If neither has it, assoc stays null and BaseTemplate throws.
            if (assoc == null)
            {
                assoc = workflowProperties.Item.ContentType.WorkflowAssociations[workflowProperties.Workflow.AssociationId];
            }

            myHistoryItem["WorkflowTemplate"] = '{' + assoc.BaseTemplate.Id.ToString() + '}';
            myHistoryItem["List"] = '{' + workflowProperties.List.ID.ToString() + '}';
            myHistoryItem["Item"] = workflowProperties.ItemId;
            myHistoryItem["User"] = workflowProperties.OriginatorUser;
            myHistoryItem["Occurred"] = System.DateTime.Now;

            myHistoryItem["Group"] = 0;
            myHistoryItem["Outcome"] = string.Empty;
            myHistoryItem["Duration"] = 0D;
            myHistoryItem["Description"] = message;
            myHistoryItem["Data"] = otherData;

            // SystemUpdate saves without changing Modified or Editor.
            myHistoryItem.SystemUpdate();
        }

        public static SPUser GetSPUserForLoginName(SPWeb web, string loginName)
        {
            if (web == null || loginName == null) return null;

            // Throws when the login is not a user of the site, rather than returning null.
            return web.AllUsers[loginName];
        }

        public static string BoolAsOn(bool val)
        {
            if (val)
                return "ON";
            else
                return "OFF";
        }
    }
}
