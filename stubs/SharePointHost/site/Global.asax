<%@ Application Inherits="SharePointHost.Global, SharePointHost" %>
