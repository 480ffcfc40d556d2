/*
 * Decides where an admin may go during onboarding from three tiers: anonymous, signed in without
 * an active licence, and fully onboarded. GetTier derives the tier from the session and the stored
 * licence key; the Enforce methods redirect through MoRedirect and do nothing once a redirect is
 * already pending; the Resolve methods return a target path for callers that redirect themselves.
 * Anonymous visitors go first to database selection when the profile needs a database not yet
 * initialized, then to registration or login.
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;

namespace melroNix.Kentico.ADIntegration.Web
{
    public static class OnboardingGate
    {
        public static OnboardingAccessTier GetTier(
            ISessionAdminContext session,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            if (session == null || !session.IsAuthenticated)
            {
                return OnboardingAccessTier.Anonymous;
            }

            return IsLicenseActive(settings, profile, crypto)
                ? OnboardingAccessTier.FullyOnboarded
                : OnboardingAccessTier.AuthenticatedPendingLicense;
        }

        public static bool IsLicenseActive(
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            // Any missing dependency counts as no licence, so a signed-in admin stays in the
            // pending tier.
            if (settings == null || profile == null || crypto == null)
            {
                return false;
            }

            var key = settings.Get("sml_lk");
            return LicenseKeyHelper.IsActivated(crypto, profile, key);
        }

        public static void EnforceOnboardingPage(
            HttpResponse response,
            OnboardingPageKind pageKind,
            OnboardingAccessTier tier,
            PluginUiContext? ui,
            ISettingsRepository settings)
        {
            if (response == null || MoRedirect.IsRedirectPending(HttpContext.Current))
            {
                return;
            }

            var isTrial = ui?.IsTrialEdition == true;
            // A non-empty "userid" setting steers anonymous visitors to the login page instead of
            // registration.
            var hasUserId = !string.IsNullOrEmpty(settings?.Get("userid"));

            switch (tier)
            {
                case OnboardingAccessTier.Anonymous:
                    EnforceAnonymousOnboardingPage(response, pageKind, isTrial, hasUserId, ui);
                    break;
                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    // Pending admins may stay only on the licence activation page; every other
                    // onboarding page sends them there.
                    if (pageKind != OnboardingPageKind.LicenseActivation)
                    {
                        MoRedirect.To(response, PluginContentPaths.LicenseActivationPage);
                    }
                    break;
                // Fully onboarded admins have no onboarding page left to see, so any onboarding
                // page sends them to the AD connection page.
                case OnboardingAccessTier.FullyOnboarded:
                    MoRedirect.To(response, PluginContentPaths.AdConnectionPage);
                    break;
            }
        }

        public static void EnforceDashboardPage(HttpResponse response, OnboardingAccessTier tier)
        {
            if (response == null || MoRedirect.IsRedirectPending(HttpContext.Current))
            {
                return;
            }

            // Fully onboarded admins and any other tier are let through without a redirect.
            switch (tier)
            {
                case OnboardingAccessTier.Anonymous:
                    MoRedirect.To(response, PluginContentPaths.AdminLoginPage);
                    break;
                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    MoRedirect.To(response, PluginContentPaths.LicenseActivationPage);
                    break;
            }
        }

        public static string ResolvePostAuthRedirect(
            OnboardingAccessTier tier,
            IPluginProfile profile,
            IBootstrapConfigStore bootstrap,
            ISettingsRepository settings)
        {
            return tier switch
            {
                OnboardingAccessTier.FullyOnboarded => PluginContentPaths.AdConnectionPage,
                OnboardingAccessTier.AuthenticatedPendingLicense => PluginContentPaths.LicenseActivationPage,
                _ => ResolveAnonymousEntryPoint(profile, bootstrap, settings)
            };
        }

        public static string ResolveAnonymousEntryPoint(
            IPluginProfile profile,
            IBootstrapConfigStore bootstrap,
            ISettingsRepository settings)
        {
            // Only an exact "true" counts as initialized; a missing bootstrap store or value sends
            // the visitor to database selection.
            if (profile != null && profile.IsDbConnectionNeeded)
            {
                var isDbInitialized = bootstrap?.Get("IsDbInitialized");
                if (isDbInitialized != "true")
                {
                    return PluginContentPaths.DbSelectionPage;
                }
            }

            var hasUserId = !string.IsNullOrEmpty(settings?.Get("userid"));
            // With no profile the database check is skipped and isTrial is false, so the result
            // depends only on hasUserId and is the login page.
            var isTrial = profile?.Edition == Domain.PluginEdition.Trial;
            return ResolveSignInPage(isTrial, hasUserId);
        }

        public static string ResolveAdminEntryRedirect(
            ISessionAdminContext session,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto,
            IBootstrapConfigStore bootstrap)
        {
            // Gives the same targets as ResolvePostAuthRedirect but computes the tier itself.
            var tier = GetTier(session, settings, profile, crypto);
            switch (tier)
            {
                case OnboardingAccessTier.Anonymous:
                    return ResolveAnonymousEntryPoint(profile, bootstrap, settings);
                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    return PluginContentPaths.LicenseActivationPage;
                default:
                    return PluginContentPaths.AdConnectionPage;
            }
        }

        private static void EnforceAnonymousOnboardingPage(
            HttpResponse response,
            OnboardingPageKind pageKind,
            bool isTrial,
            bool hasUserId,
            PluginUiContext? ui)
        {
            switch (pageKind)
            {
                // An anonymous visitor on the licence page is always sent to the sign-in page.
                case OnboardingPageKind.LicenseActivation:
                    MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    break;
                case OnboardingPageKind.Registration:
                    // This holds exactly when ResolveSignInPage would give the login page; for a
                    // trial with no userid it would give this registration page itself, so the
                    // visitor stays instead of being redirected to the same page.
                    if (!isTrial || hasUserId)
                    {
                        MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    }
                    break;
                case OnboardingPageKind.Database:
                    // A null UI context leaves the visitor on the database page.
                    if (ui != null && !ui.IsDbConnectionNeeded)
                    {
                        MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    }
                    break;
            }
        }

        /// <summary>
        /// Login whenever a userid exists; otherwise registration for trials and login for other
        /// editions. For example isTrial true and hasUserId false give the registration page.
        /// </summary>
        private static string ResolveSignInPage(bool isTrial, bool hasUserId)
        {
            if (hasUserId)
            {
                return PluginContentPaths.AdminLoginPage;
            }

            return isTrial ? PluginContentPaths.AdminRegistrationPage : PluginContentPaths.AdminLoginPage;
        }
    }
}
