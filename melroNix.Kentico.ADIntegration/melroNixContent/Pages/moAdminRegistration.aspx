<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moOnboardingLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdminRegistration" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Register</h1>
    <p><asp:Label runat="server" AssociatedControlID="txtName" Text="Name" /><br />
        <asp:TextBox ID="txtName" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtEmail" Text="Email" /><br />
        <asp:TextBox ID="txtEmail" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPhone" Text="Phone" /><br />
        <asp:TextBox ID="txtPhone" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPassword" Text="Password" /><br />
        <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtConfirmPassword" Text="Confirm password" /><br />
        <asp:TextBox ID="txtConfirmPassword" runat="server" TextMode="Password" /></p>
    <p><asp:Button ID="btnRegister" runat="server" Text="Register" OnClick="btnRegister_Click" /></p>
    <p><a href="moAdminLogin.aspx">Already registered? Sign in</a></p>
</asp:Content>
