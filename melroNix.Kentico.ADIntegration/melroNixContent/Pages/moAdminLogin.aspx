<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moOnboardingLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdminLogin" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Sign in</h1>
    <p><asp:Label runat="server" AssociatedControlID="txtEmail" Text="Email" /><br />
        <asp:TextBox ID="txtEmail" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPassword" Text="Password" /><br />
        <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
    <p><asp:Button ID="btnLogin" runat="server" Text="Sign in" OnClick="btnLogin_Click" /></p>
    <asp:Panel ID="pnlRegisterLink" runat="server">
        <p><a href="moAdminRegistration.aspx">No account yet? Register</a></p>
    </asp:Panel>
</asp:Content>
