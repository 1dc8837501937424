<%-- Stand-in for the SharePoint farm's application: seeds the site when it starts (SharePointHost.Global). --%>
<%@ Application Inherits="SharePointHost.Global, SharePointHost" %>
