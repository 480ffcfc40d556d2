/*
 * Redirects a dashboard request whose admin is not signed in or has no active licence, unless a
 * redirect is already pending for the current request; fully onboarded admins pass through.
 * IsBlocked reports that pending flag from HttpContext.Current.
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Web
{
    internal static class DashboardAccessGuard
    {
        public static void Ensure(
            HttpResponse response,
            ISessionAdminContext session,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            if (response == null || MoRedirect.IsRedirectPending(HttpContext.Current))
            {
                return;
            }

            var tier = OnboardingGate.GetTier(session, settings, profile, crypto);
            OnboardingGate.EnforceDashboardPage(response, tier);
        }

        public static bool IsBlocked(HttpResponse response)
        {
            return MoRedirect.IsRedirectPending(HttpContext.Current);
        }
    }
}
