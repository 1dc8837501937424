<%-- Stand-in for the SharePoint site's home page: its lists, as links to the pages that work on them (SharePointHost.Home). --%>
<%@ Page Inherits="SharePointHost.Home, SharePointHost" %>
