<%@ Page Language="C#" Async="true" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdLogin" %>
<%-- Sign-in of Kentico users with their Active Directory account (?adaction=login). --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Sign in with Active Directory</title>
    <link rel="stylesheet" href="../css/melroNix.css" />
    <script src="../js/moNotify.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Sign in with Active Directory</h1>
        <p><asp:Label runat="server" AssociatedControlID="txtUsername" Text="Username" /><br />
            <asp:TextBox ID="txtUsername" runat="server" /></p>
        <p><asp:Label runat="server" AssociatedControlID="txtPassword" Text="Password" /><br />
            <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
        <p><asp:Button ID="btnLogin" runat="server" Text="Sign in" OnClick="btnLogin_Click" /></p>
        <asp:Panel ID="pnlProfile" runat="server">
            <h2>Signed in</h2>
            <p>Username: <asp:Literal ID="litUsername" runat="server" /><br />
                Email: <asp:Literal ID="litEmail" runat="server" /><br />
                First name: <asp:Literal ID="litFirstName" runat="server" /><br />
                Last name: <asp:Literal ID="litLastName" runat="server" /></p>
        </asp:Panel>
    </form>
</body>
</html>
