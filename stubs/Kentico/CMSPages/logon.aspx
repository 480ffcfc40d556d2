<%@ Page Language="C#" Inherits="CMSPages.Logon" %>
<%-- Stand-in for Kentico CMS (not available): Kentico's sign-in page, the sites' forms loginUrl; code-behind in the stub assembly. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sign in</title>
</head>
<body>
    <form id="LogonForm" runat="server">
        <h1>Sign in</h1>
        <p><asp:Label ID="Message" runat="server" EnableViewState="false" Visible="false" /></p>
        <p><asp:Label runat="server" AssociatedControlID="UserName" Text="User name" /><br />
            <asp:TextBox ID="UserName" runat="server" /></p>
        <p><asp:Label runat="server" AssociatedControlID="Password" Text="Password" /><br />
            <asp:TextBox ID="Password" runat="server" TextMode="Password" /></p>
        <p><asp:Button ID="LogonButton" runat="server" Text="Log on" OnClick="LogonButton_Click" /></p>
    </form>
</body>
</html>
