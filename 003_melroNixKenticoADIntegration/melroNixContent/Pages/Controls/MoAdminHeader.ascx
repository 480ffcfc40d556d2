<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoAdminHeader" %>
<header class="mo-header">
    <img src="<%= ResolveUrl("~/melroNixContent/images/melronix-logo.png") %>" alt="" class="mo-logo" />
    <strong><%: Ui == null ? "" : Ui.PluginName %></strong>
    <span class="mo-muted">v<%: Ui == null ? "" : Ui.PluginVersion %></span>
    <span class="mo-badge mo-badge-trial"><%: Ui == null ? "" : Ui.EditionLabel %></span>
</header>
