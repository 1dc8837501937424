<%@ Page Language="C#" Inherits="NorteTor.Pages.TaskEdit, NorteTor" %>
<html><head><title>New hire task</title></head>
<body><form id="form1" runat="server">
<p>First name <asp:TextBox ID="txtFirstName" runat="server" ReadOnly="true" /></p>
<p>Middle name <asp:TextBox ID="txtMiddleName" runat="server" ReadOnly="true" /></p>
<p>Last name <asp:TextBox ID="txtLastName" runat="server" ReadOnly="true" /></p>
<p>Login <asp:TextBox ID="txtLoginName" runat="server" /></p>
<p>E-mail <asp:TextBox ID="txtEmailAddress" runat="server" /></p>
<p>Comments <asp:TextBox ID="txtComments" runat="server" TextMode="MultiLine" /></p>
<asp:Button ID="btnCompleted" runat="server" Text="Completed" OnClick="btnCompleted_Click" />
<asp:Button ID="btnDeferred" runat="server" Text="Deferred" OnClick="btnDeferred_Click" />
</form></body></html>
