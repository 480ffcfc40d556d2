<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoAdminHeader" %>
<p><img src="../images/melronix-logo.png" alt="" width="32" height="32" />
    <% if (Ui != null) { %><strong><%: Ui.PluginName %></strong> <%: Ui.PluginVersion %> <%: Ui.EditionLabel %><% } %></p>
<% foreach (var notification in Notifications) { %>
<p class="mo-notify mo-notify-warning"><strong><%: notification.Title %></strong>: <%: notification.Message %></p>
<% } %>
