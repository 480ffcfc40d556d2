<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoAdSidebar" %>
<nav class="mo-sidebar">
    <ul>
        <li><a href="<%= ResolveUrl("~/melroNixContent/Pages/moAdConnection.aspx") %>">AD Connection</a></li>
        <li><a href="<%= ResolveUrl("~/melroNixContent/Pages/moAccountSetup.aspx") %>">Account Setup</a></li>
        <li><a href="<%= ResolveUrl("~/melroNixContent/Pages/moTroubleshoot.aspx") %>">Troubleshoot</a></li>
        <li><a href="<%= ResolveUrl("~/melroNixContent/Pages/moAdLogin.aspx") %>">AD Login</a></li>
    </ul>
</nav>
