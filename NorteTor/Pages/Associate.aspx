<%@ Page Language="C#" Inherits="NorteTor.Pages.Associate, NorteTor" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html><head><title>New hire workflow</title></head>
<body><form id="form1" runat="server"><SharePoint:FormDigest runat="server" />
<p>Send new-hire mail to: <asp:TextBox ID="txtEmailDestination" runat="server" /></p>
<asp:Button ID="btnAssociate" runat="server" Text="Associate" OnClick="btnAssociate_Click" />
</form></body></html>
