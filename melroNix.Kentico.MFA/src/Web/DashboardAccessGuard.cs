/*
 * Keeps dashboard pages to fully onboarded admins: unless a redirect is already pending, it
 * computes the onboarding tier and lets OnboardingGate send anonymous visitors to login and those
 * without an active license to license activation.
 */
using System.Web;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Web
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

        /// <summary>
        /// The response argument is not used; the answer depends only on the redirect flag in the
        /// current request's items.
        /// </summary>
        public static bool IsBlocked(HttpResponse response)
        {
            return MoRedirect.IsRedirectPending(HttpContext.Current);
        }
    }
}
