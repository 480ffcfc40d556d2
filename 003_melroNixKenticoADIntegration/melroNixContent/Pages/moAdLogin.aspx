<%@ Page Language="C#" Async="true" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdLogin" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Sign in with Active Directory</title>
</head>
<body class="mo-login">
    <form id="moForm" runat="server">
        <section class="mo-card">
            <h1>Sign in with Active Directory</h1>
            <label>Username <asp:TextBox ID="txtUsername" runat="server" /></label>
            <label>Password <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></label>
            <asp:Button ID="btnLogin" runat="server" Text="Sign in" CssClass="mo-btn" OnClick="btnLogin_Click" />
        </section>
        <asp:Panel ID="pnlProfile" runat="server" CssClass="mo-card">
            <h2>Profile</h2>
            <dl>
                <dt>Username</dt><dd><asp:Literal ID="litUsername" runat="server" /></dd>
                <dt>Email</dt><dd><asp:Literal ID="litEmail" runat="server" /></dd>
                <dt>First name</dt><dd><asp:Literal ID="litFirstName" runat="server" /></dd>
                <dt>Last name</dt><dd><asp:Literal ID="litLastName" runat="server" /></dd>
            </dl>
        </asp:Panel>
    </form>
</body>
</html>
