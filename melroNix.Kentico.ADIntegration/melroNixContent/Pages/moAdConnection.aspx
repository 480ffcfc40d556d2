<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdConnection" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>AD connection</h1>
    <p><asp:Label runat="server" AssociatedControlID="ddlDirectoryServer" Text="Directory server" /><br />
        <asp:DropDownList ID="ddlDirectoryServer" runat="server">
            <asp:ListItem Value="ad" Text="Microsoft Active Directory" />
        </asp:DropDownList></p>
    <p><asp:Label runat="server" AssociatedControlID="ddlProtocol" Text="Protocol" /><br />
        <asp:DropDownList ID="ddlProtocol" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlProtocol_SelectedIndexChanged">
            <asp:ListItem Value="ldap" Text="LDAP" />
            <asp:ListItem Value="ldaps" Text="LDAPS" />
        </asp:DropDownList></p>
    <p><asp:Label runat="server" AssociatedControlID="txtServer" Text="Server IP / Domain" /> <span class="mo-required">*</span><br />
        <asp:TextBox ID="txtServer" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPort" Text="Port" /> <span class="mo-required">*</span><br />
        <asp:TextBox ID="txtPort" runat="server" /></p>
    <asp:Panel ID="pnlProtocolHint" runat="server" CssClass="mo-muted"><asp:Literal ID="litProtocolHint" runat="server" /></asp:Panel>
    <p><asp:Label runat="server" AssociatedControlID="txtUsername" Text="Username" /> <span class="mo-required">*</span><br />
        <asp:TextBox ID="txtUsername" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPassword" Text="Password" /> <asp:Literal ID="litPasswordRequired" runat="server" /><br />
        <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
        <asp:Literal ID="litPasswordHint" runat="server" /></p>
    <p><asp:Button ID="btnTestConnection" runat="server" Text="Save and Test Connection" OnClick="btnTestConnection_Click" /></p>
    <asp:Panel ID="pnlTestResult" runat="server" Visible="false"><p><asp:Literal ID="litTestResult" runat="server" /></p></asp:Panel>
    <h2>Base DN</h2>
    <p><asp:Label runat="server" AssociatedControlID="ddlUserBaseDn" Text="User Base DN" /><br />
        <asp:DropDownList ID="ddlUserBaseDn" runat="server" /></p>
    <p><asp:Label runat="server" AssociatedControlID="ddlGroupBaseDn" Text="Group Base DN" /><br />
        <asp:DropDownList ID="ddlGroupBaseDn" runat="server" /></p>
    <p><asp:Button ID="btnSaveBaseDn" runat="server" Text="Save Base DN" OnClick="btnSaveBaseDn_Click" /></p>
</asp:Content>
