<%@ Control Language="C#" Inherits="melroNix.Kentico.MFA.Pages.Controls.MoTfaGlobalToggles" %>
<p><asp:CheckBox ID="chkTfaEnabled" runat="server" Text="Two-factor sign-in for users" AutoPostBack="true" OnCheckedChanged="TfaEnabledChanged" />
    <asp:CheckBox ID="chkAdminTfaEnabled" runat="server" Text="Two-factor sign-in for admins" AutoPostBack="true" OnCheckedChanged="AdminTfaEnabledChanged" /></p>
