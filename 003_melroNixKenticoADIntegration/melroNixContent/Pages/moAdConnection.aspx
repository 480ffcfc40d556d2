<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAdConnection" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>AD Connection</h1>
    <section class="mo-card">
        <h2>Connection</h2>
        <label>Directory server
            <asp:DropDownList ID="ddlDirectoryServer" runat="server">
                <asp:ListItem Value="ad" Text="Microsoft Active Directory" />
            </asp:DropDownList>
        </label>
        <label>Protocol
            <asp:DropDownList ID="ddlProtocol" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlProtocol_SelectedIndexChanged">
                <asp:ListItem Value="ldap" Text="LDAP" />
                <asp:ListItem Value="ldaps" Text="LDAPS" />
            </asp:DropDownList>
        </label>
        <label>Server IP / Domain <span class="mo-required">*</span> <asp:TextBox ID="txtServer" runat="server" /></label>
        <label>Port <span class="mo-required">*</span> <asp:TextBox ID="txtPort" runat="server" /></label>
        <asp:Panel ID="pnlProtocolHint" runat="server" CssClass="mo-muted" Visible="false"><asp:Literal ID="litProtocolHint" runat="server" /></asp:Panel>
        <label>Username <span class="mo-required">*</span> <asp:TextBox ID="txtUsername" runat="server" /></label>
        <label>Password <asp:Literal ID="litPasswordRequired" runat="server" /> <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></label>
        <asp:Literal ID="litPasswordHint" runat="server" />
        <asp:Button ID="btnTestConnection" runat="server" Text="Save and Test Connection" CssClass="mo-btn" OnClick="btnTestConnection_Click" />
        <asp:Panel ID="pnlTestResult" runat="server" Visible="false"><asp:Literal ID="litTestResult" runat="server" /></asp:Panel>
    </section>
    <section class="mo-card">
        <h2>Base DN</h2>
        <label>User Base DN <asp:DropDownList ID="ddlUserBaseDn" runat="server" /></label>
        <label>Group Base DN <asp:DropDownList ID="ddlGroupBaseDn" runat="server" /></label>
        <asp:Button ID="btnSaveBaseDn" runat="server" Text="Save Base DN" CssClass="mo-btn" OnClick="btnSaveBaseDn_Click" />
    </section>
</asp:Content>
