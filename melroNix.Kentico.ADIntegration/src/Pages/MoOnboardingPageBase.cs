/*
 * Base for onboarding pages. It resolves the plugin UI context after base initialization. For
 * pages that declare a PageKind, it passes that kind, the context and the session, settings,
 * profile and crypto services to OnboardingAccessGuard.
 */
using System;
using System.Web.UI;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    /// <summary>
    /// Base page for onboarding admin pages.
    /// </summary>
    public abstract class MoOnboardingPageBase : MoPageBase
    {
        protected PluginUiContext Ui { get; private set; }

        protected virtual OnboardingPageKind? PageKind => null;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Ui = GetService<PluginUiContext>();
        }

        protected override void EnsurePageAccess()
        {
            // Pages without a PageKind are not guarded, and a request that already has a redirect
            // pending is not checked again.
            if (PageKind == null || MoRedirect.IsRedirectPending(Context))
            {
                return;
            }

            var ui = Ui ?? GetService<PluginUiContext>();
            OnboardingAccessGuard.Enforce(
                this,
                PageKind.Value,
                ui,
                GetService<ISessionAdminContext>(),
                GetService<ISettingsRepository>(),
                GetService<IPluginProfile>(),
                GetService<IConfigCryptoService>());
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The return value is discarded; the call registers the __doPostBack script so client
            // code can post back even when no control emits it.
            ClientScript.GetPostBackEventReference(new PostBackOptions(this));
            base.OnPreRender(e);
        }
    }
}
