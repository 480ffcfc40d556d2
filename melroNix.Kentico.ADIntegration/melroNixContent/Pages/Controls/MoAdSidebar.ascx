<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoAdSidebar" %>
<p><a href="moAdConnection.aspx">AD connection</a> |
    <a href="moAccountSetup.aspx">Account setup</a> |
    <a href="moTroubleshoot.aspx">Troubleshoot</a> |
    <a href="moAdLogin.aspx">AD login</a></p>
