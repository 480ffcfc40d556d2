<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixKenticoMFAContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.MFA.Pages.MoTfaSettings" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>2FA settings</h1>
    <p><asp:Label runat="server" AssociatedControlID="txtPostMfaEndpoint" Text="Where users go after verification (a path on this site)" /><br />
        <asp:TextBox ID="txtPostMfaEndpoint" runat="server" Columns="60" /></p>
    <p>Session keys that hold the user being verified:</p>
    <p><asp:Label runat="server" AssociatedControlID="txtUserIdKey" Text="User ID" /><br />
        <asp:TextBox ID="txtUserIdKey" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtUsernameKey" Text="Username" /><br />
        <asp:TextBox ID="txtUsernameKey" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtEmailKey" Text="Email" /><br />
        <asp:TextBox ID="txtEmailKey" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPhoneKey" Text="Phone" /><br />
        <asp:TextBox ID="txtPhoneKey" runat="server" /></p>
    <p><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save_Click" /></p>
</asp:Content>
