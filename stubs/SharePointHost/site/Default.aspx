<%@ Page Inherits="SharePointHost.Home, SharePointHost" %>
