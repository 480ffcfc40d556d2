<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixKenticoMFAContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.MFA.Pages.MoTroubleshoot" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Troubleshoot</h1>
    <asp:Panel ID="pnlWritableWarning" runat="server" Visible="false">
        <p class="mo-notify mo-notify-warning">The log file cannot be written: give the site write access to melroNixKenticoMFAContent.</p>
    </asp:Panel>
    <p><asp:CheckBox ID="chkDebugLogs" runat="server" Text="Debug logs" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" /><br />
        <asp:CheckBox ID="chkInfoLogs" runat="server" Text="Info logs" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" /><br />
        <asp:CheckBox ID="chkWarningLogs" runat="server" Text="Warning logs" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" /><br />
        <asp:CheckBox ID="chkErrorLogs" runat="server" Text="Error logs" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" /></p>
    <p><asp:Button ID="btnDownloadLogs" runat="server" Text="Download log" OnClick="btnDownloadLogs_Click" />
        <asp:Button ID="btnClearLogs" runat="server" Text="Clear log" OnClick="btnClearLogs_Click" /></p>
    <p>Support: <asp:HyperLink ID="lnkSupportEmail" runat="server" /></p>
</asp:Content>
