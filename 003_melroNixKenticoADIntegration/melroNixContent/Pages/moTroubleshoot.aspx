<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoTroubleshoot" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Troubleshoot</h1>
    <asp:Panel ID="pnlWritableWarning" runat="server" CssClass="mo-card mo-warning" Visible="false">
        The log folder cannot be written. Give the site's account write access to melroNixContent.
    </asp:Panel>
    <section class="mo-card">
        <h2>Log levels</h2>
        <asp:CheckBox ID="chkDebugLogs" runat="server" Text="Debug" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkInfoLogs" runat="server" Text="Info" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkWarningLogs" runat="server" Text="Warning" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
        <asp:CheckBox ID="chkErrorLogs" runat="server" Text="Error" AutoPostBack="true" OnCheckedChanged="LogToggleChanged" />
    </section>
    <section class="mo-card">
        <h2>Log file</h2>
        <asp:Button ID="btnDownloadLogs" runat="server" Text="Download Logs" CssClass="mo-btn" OnClick="btnDownloadLogs_Click" />
        <asp:Button ID="btnClearLogs" runat="server" Text="Clear Logs" CssClass="mo-btn" OnClick="btnClearLogs_Click" />
        <p>Send the log to <asp:HyperLink ID="lnkSupportEmail" runat="server" /> with a description of the issue.</p>
    </section>
</asp:Content>
