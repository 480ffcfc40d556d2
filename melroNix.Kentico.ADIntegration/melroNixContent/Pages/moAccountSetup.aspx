<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoAccountSetup" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Account setup</h1>
    <p><asp:Label runat="server" AssociatedControlID="txtCustomerId" Text="Customer ID" /><br />
        <asp:TextBox ID="txtCustomerId" runat="server" ReadOnly="true" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtCustomerEmail" Text="Customer email" /><br />
        <asp:TextBox ID="txtCustomerEmail" runat="server" ReadOnly="true" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtLicenseKey" Text="Licence key" /><br />
        <asp:TextBox ID="txtLicenseKey" runat="server" ReadOnly="true" Columns="60" /></p>
    <p><asp:Label runat="server" AssociatedControlID="txtPluginName" Text="Plug-in" /><br />
        <asp:TextBox ID="txtPluginName" runat="server" ReadOnly="true" Columns="60" /></p>
    <p>Licence type: <asp:Literal ID="litLicenseTypeBadge" runat="server" /><br />
        Licence status: <asp:Literal ID="litLicenseStatusBadge" runat="server" /><br />
        Licence expiry: <asp:Literal ID="litLicenseExpiryDate" runat="server" /><br />
        Support expiry: <asp:Literal ID="litSupportExpiryDate" runat="server" /></p>
    <asp:Panel ID="pnlFetchLicense" runat="server">
        <asp:Panel ID="pnlFetchPassword" runat="server">
            <p><asp:Label runat="server" AssociatedControlID="txtFetchPassword" Text="Password" /><br />
                <asp:TextBox ID="txtFetchPassword" runat="server" TextMode="Password" /></p>
        </asp:Panel>
        <p><asp:Button ID="btnFetchLicense" runat="server" Text="Fetch License" OnClick="btnFetchLicense_Click" /></p>
    </asp:Panel>
    <p><asp:Button ID="btnDeactivate" runat="server" Text="Deactivate licence" OnClick="btnDeactivate_Click" /></p>
</asp:Content>
