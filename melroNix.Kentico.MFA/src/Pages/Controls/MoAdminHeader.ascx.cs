using System.Collections.Generic;
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages.Controls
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
