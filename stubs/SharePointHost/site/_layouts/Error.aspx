<%-- Stand-in for SharePoint's own error page: shows ErrorText. --%>
<%@ Page Language="C#" %>
<html><head><title>Error</title></head>
<body><h1>Error</h1><p id="error"><%= HttpUtility.HtmlEncode(Request.QueryString["ErrorText"]) %></p><a href="/">Home</a></body></html>
