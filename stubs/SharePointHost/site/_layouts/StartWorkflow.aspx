<%-- Stand-in for a SharePoint layouts page that starts a workflow through the library's instantiation page. --%>
<%@ Page Language="C#" Inherits="SharePointHost.StartWorkflow, SharePointHost" %>
<html><head><title>Start a workflow</title></head>
<body><form id="form1" runat="server">
<asp:Button ID="btnStart" runat="server" Text="Start" OnClick="btnStart_Click" />
</form></body></html>
