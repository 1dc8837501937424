<%-- Stand-in for SharePoint's own workflow-settings page: lists a list's or content type's workflow associations. --%>
<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Workflow" %>
<html><head><title>Workflow settings</title></head>
<body><h1>Workflow settings</h1><ul>
<% SPWorkflowAssociationCollection associations = Request.QueryString["List"] != null
       ? SPContext.Current.Web.Lists[new Guid(Request.QueryString["List"])].WorkflowAssociations
       : SPContext.Current.Web.ContentTypes[new SPContentTypeId(Request.QueryString["ctype"])].WorkflowAssociations;
   foreach (SPWorkflowAssociation association in associations) { %>
<li><%= HttpUtility.HtmlEncode(association.Name + " " + association.Id + ": " + association.AssociationData) %></li>
<% } %></ul><a href="/">Home</a></body></html>
