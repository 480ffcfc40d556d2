<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoTroubleshoot" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Troubleshoot</h1>
    <asp:Panel ID="pnlWritableWarning" runat="server" Visible="false">
        <p class="mo-required">The log folder cannot be written: give the site's account write access to melroNixContent.</p>
    </asp:Panel>
    <h2>Log levels</h2>
    <p><asp:CheckBox ID="chkDebugLogs" runat="server" Text="Debug" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkInfoLogs" runat="server" Text="Info" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkWarningLogs" runat="server" Text="Warning" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkErrorLogs" runat="server" Text="Error" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" /></p>
    <h2>Log file</h2>
    <p><asp:Button ID="btnDownloadLogs" runat="server" Text="Download logs" OnClick="btnDownloadLogs_Click" />
        <asp:Button ID="btnClearLogs" runat="server" Text="Clear logs" OnClick="btnClearLogs_Click" /></p>
    <p>Send the log with a description of the problem to <asp:HyperLink ID="lnkSupportEmail" runat="server" />.</p>
</asp:Content>
