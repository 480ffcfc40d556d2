<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAccountSetup" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Account Setup</h1>
    <section class="mo-card">
        <label>Customer ID <asp:TextBox ID="txtCustomerId" runat="server" ReadOnly="true" /></label>
        <label>Customer email <asp:TextBox ID="txtCustomerEmail" runat="server" ReadOnly="true" /></label>
        <label>License key <asp:TextBox ID="txtLicenseKey" runat="server" ReadOnly="true" /></label>
        <label>Plugin <asp:TextBox ID="txtPluginName" runat="server" ReadOnly="true" /></label>
        <p>License type: <asp:Literal ID="litLicenseTypeBadge" runat="server" /></p>
        <p>License status: <asp:Literal ID="litLicenseStatusBadge" runat="server" /></p>
        <p>License expiry: <asp:Literal ID="litLicenseExpiryDate" runat="server" /></p>
        <p>Support expiry: <asp:Literal ID="litSupportExpiryDate" runat="server" /></p>
    </section>
    <asp:Panel ID="pnlFetchLicense" runat="server" CssClass="mo-card">
        <asp:Panel ID="pnlFetchPassword" runat="server">
            <label>Password <asp:TextBox ID="txtFetchPassword" runat="server" TextMode="Password" /></label>
        </asp:Panel>
        <asp:Button ID="btnFetchLicense" runat="server" Text="Fetch License" CssClass="mo-btn" OnClick="btnFetchLicense_Click" />
        <asp:Button ID="btnDeactivate" runat="server" Text="Deactivate License" CssClass="mo-btn mo-btn-danger" OnClick="btnDeactivate_Click" />
    </asp:Panel>
</asp:Content>
