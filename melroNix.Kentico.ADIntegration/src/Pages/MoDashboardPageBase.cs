/*
 * Gives dashboard pages the plugin UI context after base initialization. Their access check goes
 * to DashboardAccessGuard, which gets the response and the session, settings, profile and crypto
 * services. When a postback is blocked, a warning is logged only for sessions that are not
 * authenticated.
 */
using System;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    /// <summary>
    /// Base page for all melroNix dashboard admin pages.
    /// </summary>
    public abstract class MoDashboardPageBase : MoPageBase
    {
        protected PluginUiContext Ui { get; private set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Ui = GetService<PluginUiContext>();
        }

        protected override void EnsurePageAccess()
        {
            DashboardAccessGuard.Ensure(
                Response,
                GetService<ISessionAdminContext>(),
                GetService<ISettingsRepository>(),
                GetService<IPluginProfile>(),
                GetService<IConfigCryptoService>());
        }

        protected override void OnPostBackAccessBlocked()
        {
            var session = GetService<ISessionAdminContext>();
            // A null session context counts as unauthenticated, since null == true is false.
            if (session?.IsAuthenticated == true)
            {
                return;
            }

            GetService<IPluginLogger>()?.LogWarning(
                "Blocked dashboard postback for unauthenticated session.");
        }
    }
}
