using System.Collections.Generic;
using System.Web.UI;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages.Controls
{
    /// <summary>
    /// Top bar of the admin layout. The layout binds it to the plugin context on load.
    /// </summary>
    public partial class MoAdminHeader : UserControl
    {
        protected PluginUiContext Ui { get; private set; }

        protected IReadOnlyList<PluginAdminNotification> Notifications { get; private set; } = new PluginAdminNotification[0];

        public void Bind(PluginUiContext ui)
        {
            Ui = ui;
            Notifications = PluginServiceScope.Resolve<IPluginAdminNotificationService>()?.GetActiveNotifications()
                ?? Notifications;
        }
    }
}
