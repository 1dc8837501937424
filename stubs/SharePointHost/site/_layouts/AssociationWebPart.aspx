<%-- Stand-in for a SharePoint page that hosts the library's association web part for Workflow1's template. --%>
<%@ Page Language="C#" %>
<%@ Register TagPrefix="host" Namespace="SharePointHost" Assembly="SharePointHost" %>
<html><head><title>Add a workflow (web part)</title></head>
<body><form id="form1" runat="server"><host:NewHireAssociationWebPart ID="associate" runat="server" /></form></body></html>
