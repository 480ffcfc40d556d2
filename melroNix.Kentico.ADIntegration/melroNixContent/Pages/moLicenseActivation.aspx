<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moOnboardingLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoLicenseActivation" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <script>
        // Shows the key or the file tab and remembers it in hfActiveTab for the postback.
        function moSetLicenseTab(tab) {
            var key = document.getElementById('<%= pnlKeyEntry.ClientID %>');
            var file = document.getElementById('<%= pnlFileUpload.ClientID %>');
            if (key) key.style.display = tab === 'file' ? 'none' : '';
            if (file) file.style.display = tab === 'file' ? '' : 'none';
            document.getElementById('<%= hfActiveTab.ClientID %>').value = tab;
        }
    </script>
    <h1>Licence activation</h1>
    <p><asp:Literal ID="litPluginMeta" runat="server" /></p>
    <asp:HiddenField ID="hfActiveTab" runat="server" />
    <asp:Panel ID="pnlTrialDownload" runat="server">
        <p><asp:Literal ID="litTrialDownloadMessage" runat="server" /></p>
        <p><asp:Button ID="btnDownloadLicense" runat="server" Text="Download licence key" OnClick="btnDownloadLicense_Click" /></p>
    </asp:Panel>
    <asp:Panel ID="pnlTabs" runat="server">
        <p><a href="#" onclick="moSetLicenseTab('key'); return false;">Licence key</a> |
            <a href="#" onclick="moSetLicenseTab('file'); return false;">Licence file</a></p>
    </asp:Panel>
    <asp:Panel ID="pnlKeyEntry" runat="server">
        <p><asp:Label runat="server" AssociatedControlID="txtLicenseKey" Text="Licence key" /><br />
            <asp:TextBox ID="txtLicenseKey" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
    </asp:Panel>
    <asp:Panel ID="pnlFileUpload" runat="server">
        <p><asp:Label runat="server" AssociatedControlID="fileLicense" Text="Licence file (.lic)" /><br />
            <asp:FileUpload ID="fileLicense" runat="server" /></p>
    </asp:Panel>
    <p><asp:Button ID="btnActivate" runat="server" Text="Activate" OnClick="btnActivate_Click" /></p>
    <asp:Panel ID="pnlChangeAccount" runat="server">
        <p><asp:Button ID="btnChangeAccount" runat="server" Text="Change account" OnClick="btnChangeAccount_Click" /></p>
    </asp:Panel>
</asp:Content>
