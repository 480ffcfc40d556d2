/*
 * Applies the onboarding redirect rules to a page: it works out the admin's access tier from the
 * session and stored licence, then lets OnboardingGate redirect away from onboarding pages that
 * tier should not see. A null page is ignored.
 */
using System.Web.UI;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Web
{
    public static class OnboardingAccessGuard
    {
        public static void Enforce(
            Page page,
            OnboardingPageKind pageKind,
            PluginUiContext? ui,
            ISessionAdminContext session,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            if (page == null)
            {
                return;
            }

            var tier = OnboardingGate.GetTier(session, settings, profile, crypto);
            OnboardingGate.EnforceOnboardingPage(page.Response, pageKind, tier, ui, settings);
        }
    }
}
