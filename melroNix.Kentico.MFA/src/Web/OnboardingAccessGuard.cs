/*
 * Guard for the onboarding pages: computes the visitor's tier from session and license state and
 * passes it with the page kind to OnboardingGate.EnforceOnboardingPage, which redirects when the
 * page does not fit that tier.
 */
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Web
{
    public static class OnboardingAccessGuard
    {
        public static void Enforce(
            Page page,
            OnboardingPageKind pageKind,
            PluginUiContext ui,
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
