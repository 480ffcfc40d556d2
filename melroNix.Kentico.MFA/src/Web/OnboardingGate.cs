/*
 * Works out where an admin may be during setup and sends them there. GetTier ranks a request as
 * anonymous, signed in without an active license, or fully onboarded; the Enforce methods compare
 * that tier with the page being served and redirect through MoRedirect, returning early once a
 * redirect is pending, while the Resolve methods only return a target path. Anonymous visitors are
 * routed by whether a database is needed and initialised, whether the edition is Trial, and
 * whether a "userid" setting exists.
 */
using System;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Web
{
    public static class OnboardingGate
    {
        /// <summary>
        /// Session is checked before license, so an unauthenticated visitor is Anonymous even when
        /// a license is active.
        /// </summary>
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

            if (!IsLicenseActive(settings, profile, crypto))
            {
                return OnboardingAccessTier.AuthenticatedPendingLicense;
            }

            return OnboardingAccessTier.FullyOnboarded;
        }

        public static bool IsLicenseActive(
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            if (settings == null || profile == null || crypto == null)
            {
                return false;
            }

            // The key stored under "sml_lk" is judged by LicenseKeyHelper.IsActivated; the expiry
            // checks live in IsLicenseOperational, which GetTier does not call.
            var key = settings.Get("sml_lk");
            return LicenseKeyHelper.IsActivated(crypto, profile, key);
        }

        /// <summary>
        /// License row exists, edition flag matches, and expiry is still in the future (Premium / Trial).
        /// </summary>
        public static bool IsLicenseOperational(
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            if (settings == null || profile == null || crypto == null)
            {
                return false;
            }

            var key = settings.Get("sml_lk");
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            // Expiry is compared with today's UTC date, not local time.
            var today = DateTime.UtcNow.Date;
            // Trial has its own activation and expiry checks; every other edition, Premium and
            // Enterprise alike, takes the paid path below. An expiry that fails to parse counts as
            // not operational.
            if (profile.Edition == Domain.PluginEdition.Trial)
            {
                if (!LicenseKeyHelper.IsTrialActivated(crypto, key))
                {
                    return false;
                }

                var expiryRaw = LicenseKeyHelper.GetTrialLicenseExpiry(crypto, key);
                if (!PluginUtils.TryParseLicenseExpiryDate(expiryRaw, out var expiry))
                {
                    return false;
                }

                return !CronUtils.IsTrialLicenseExpired(expiry, today);
            }

            if (!LicenseKeyHelper.IsPaidActivated(crypto, key))
            {
                return false;
            }

            var paidExpiryRaw = LicenseKeyHelper.GetPaidLicenseExpiry(crypto, key);
            if (!PluginUtils.TryParseLicenseExpiryDate(paidExpiryRaw, out var paidExpiry))
            {
                return false;
            }

            return !CronUtils.IsLicenseExpired(paidExpiry, today);
        }

        public static void EnforceOnboardingPage(
            System.Web.HttpResponse response,
            OnboardingPageKind pageKind,
            OnboardingAccessTier tier,
            PluginUiContext ui,
            ISettingsRepository settings)
        {
            if (response == null || MoRedirect.IsRedirectPending(System.Web.HttpContext.Current))
            {
                return;
            }

            // A null UI context counts as a non-trial edition, and a missing or empty "userid"
            // setting as no registered user.
            var isTrial = ui?.IsTrialEdition ?? false;
            var hasUserId = !string.IsNullOrEmpty(settings?.Get("userid"));

            switch (tier)
            {
                case OnboardingAccessTier.Anonymous:
                    EnforceAnonymousOnboardingPage(response, pageKind, isTrial, hasUserId, ui);
                    break;

                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    // A signed-in admin without an active license may stay only on the activation
                    // page; every other onboarding page sends them there.
                    if (pageKind != OnboardingPageKind.LicenseActivation)
                    {
                        MoRedirect.To(response, PluginContentPaths.LicenseActivationPage);
                    }

                    break;

                case OnboardingAccessTier.FullyOnboarded:
                    // Every onboarding page kind, activation included, redirects fully onboarded
                    // admins to the home page.
                    MoRedirect.To(response, PluginContentPaths.PluginHomePage);
                    break;
            }
        }

        public static void EnforceDashboardPage(
            System.Web.HttpResponse response,
            OnboardingAccessTier tier)
        {
            if (response == null || MoRedirect.IsRedirectPending(System.Web.HttpContext.Current))
            {
                return;
            }

            // FullyOnboarded has no case, so it is the one tier left on the dashboard page without
            // a redirect.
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
            // Maps an already computed tier to a path; Anonymous and any other value fall to the
            // anonymous entry point. ResolveAdminEntryRedirect below gives the same mapping but
            // computes the tier itself.
            switch (tier)
            {
                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    return PluginContentPaths.LicenseActivationPage;

                case OnboardingAccessTier.FullyOnboarded:
                    return PluginContentPaths.PluginHomePage;

                default:
                    return ResolveAnonymousEntryPoint(profile, bootstrap, settings);
            }
        }

        public static string ResolveAnonymousEntryPoint(
            IPluginProfile profile,
            IBootstrapConfigStore bootstrap,
            ISettingsRepository settings)
        {
            if (profile != null && profile.IsDbConnectionNeeded)
            {
                var dbInitialized = bootstrap?.Get("IsDbInitialized");
                // String comparison is ordinal, so a missing store, a null value or "True" all
                // count as not initialised and lead to the database selection page.
                if (dbInitialized != "true")
                {
                    return PluginContentPaths.DbSelectionPage;
                }
            }

            var isRegistered = !string.IsNullOrEmpty(settings?.Get("userid"));
            return ResolveSignInPage(
                profile != null && profile.Edition == Domain.PluginEdition.Trial,
                isRegistered);
        }

        public static string ResolveAdminEntryRedirect(
            ISessionAdminContext session,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto,
            IBootstrapConfigStore bootstrap)
        {
            var tier = GetTier(session, settings, profile, crypto);
            switch (tier)
            {
                case OnboardingAccessTier.Anonymous:
                    return ResolveAnonymousEntryPoint(profile, bootstrap, settings);

                case OnboardingAccessTier.AuthenticatedPendingLicense:
                    return PluginContentPaths.LicenseActivationPage;

                default:
                    return PluginContentPaths.PluginHomePage;
            }
        }

        /// <summary>
        /// Per-page rules for anonymous visitors: the database page is left alone unless the UI
        /// context says no database is needed; registration stays open only for a trial with no
        /// "userid"; license activation always redirects; other page kinds are not redirected. For
        /// example, a trial visitor with a "userid" on the registration page goes to the login
        /// page.
        /// </summary>
        private static void EnforceAnonymousOnboardingPage(
            System.Web.HttpResponse response,
            OnboardingPageKind pageKind,
            bool isTrial,
            bool hasUserId,
            PluginUiContext ui)
        {
            switch (pageKind)
            {
                case OnboardingPageKind.Database:
                    if (ui != null && !ui.IsDbConnectionNeeded)
                    {
                        MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    }

                    break;

                case OnboardingPageKind.Registration:
                    if (!isTrial || hasUserId)
                    {
                        MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    }

                    break;

                case OnboardingPageKind.LicenseActivation:
                    MoRedirect.To(response, ResolveSignInPage(isTrial, hasUserId));
                    break;
            }
        }

        /// <summary>
        /// Registration is chosen only for a trial with no stored user id; a stored id or a
        /// non-trial edition gives the login page.
        /// </summary>
        private static string ResolveSignInPage(bool isTrial, bool hasUserId)
        {
            if (hasUserId)
            {
                return PluginContentPaths.AdminLoginPage;
            }

            if (!isTrial)
            {
                return PluginContentPaths.AdminLoginPage;
            }

            return PluginContentPaths.AdminRegistrationPage;
        }
    }
}
