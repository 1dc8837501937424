<%-- Stand-in for a SharePoint page that hosts the library's instantiation web part. --%>
<%@ Page Language="C#" %>
<%@ Register TagPrefix="wt" Namespace="WorkflowTools.WebParts" Assembly="WorkflowTools" %>
<html><head><title>Start a workflow (web part)</title></head>
<body><form id="form1" runat="server"><wt:InstantiationWebPart ID="start" runat="server" /></form></body></html>
