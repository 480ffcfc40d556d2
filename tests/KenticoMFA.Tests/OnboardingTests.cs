/*
 * Checks the MFA plug-in's onboarding gate. It covers which page an entering admin is sent to at
 * each stage, which tier the session holds, where onboarding pages opened out of order redirect,
 * and how trial licence keys are activated and judged active or operational. Each test builds its
 * own TestSite and resolves services from it on every call, so a check sees the settings written
 * just before it. The last test resolves a list of services in the Premium edition with a
 * database.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace KenticoMFA.Tests
{
    public class OnboardingTests
    {
        private static string EntryRedirect(TestSite site) => OnboardingGate.ResolveAdminEntryRedirect(
            site.Get<ISessionAdminContext>(), site.Get<ISettingsRepository>(), site.Get<IPluginProfile>(),
            site.Get<IConfigCryptoService>(), site.Get<IBootstrapConfigStore>());

        private static OnboardingAccessTier Tier(TestSite site) => OnboardingGate.GetTier(
            site.Get<ISessionAdminContext>(), site.Get<ISettingsRepository>(), site.Get<IPluginProfile>(), site.Get<IConfigCryptoService>());

        [Fact]
        public void AnonymousAdminGoesToDatabaseSelectionThenRegistrationThenLogin()
        {
            using (var site = new TestSite())
            {
                Assert.Equal(OnboardingAccessTier.Anonymous, Tier(site));
                Assert.Equal(PluginContentPaths.DbSelectionPage, EntryRedirect(site));

                // Here the database stage is passed by setting IsDbInitialized in the bootstrap
                // store, not by saving a connection string.
                site.Get<IBootstrapConfigStore>().Set("IsDbInitialized", "true");
                Assert.Equal(PluginContentPaths.AdminRegistrationPage, EntryRedirect(site));

                site.Get<ISettingsRepository>().Set("userid", "admin@example.test");
                Assert.Equal(PluginContentPaths.AdminLoginPage, EntryRedirect(site));
            }
        }

        [Fact]
        public async Task SignedInAdminWithoutLicenceGoesToActivationAndWithItGoesHome()
        {
            using (var site = new TestSite())
            {
                site.Get<ISessionAdminContext>().SetAdminEmail("admin@example.test");
                Assert.Equal(OnboardingAccessTier.AuthenticatedPendingLicense, Tier(site));
                Assert.Equal(PluginContentPaths.LicenseActivationPage, EntryRedirect(site));

                // Once the prepared key is activated, the tier becomes FullyOnboarded and a
                // signed-in admin is sent to the plug-in home page.
                var key = site.Get<ITrialLicenseService>().PrepareRegistrationLicense();
                Assert.True((await site.Get<IActivateLicenseUseCase>().ExecuteAsync(key)).Success);

                Assert.Equal(OnboardingAccessTier.FullyOnboarded, Tier(site));
                Assert.Equal(PluginContentPaths.PluginHomePage, EntryRedirect(site));
            }
        }

        [Fact]
        public void OnboardingPagesVisitedOutOfOrderRedirect()
        {
            using (var site = new TestSite())
            {
                // The application's virtual path, as ASP.NET on Mono reads it, for MoRedirect's "~/" paths.
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                var ui = site.Get<PluginUiContext>();
                var settings = site.Get<ISettingsRepository>();

                // An anonymous admin opening the licence activation page is redirected to
                // registration.
                OnboardingGate.EnforceOnboardingPage(site.Context.Response, OnboardingPageKind.LicenseActivation, OnboardingAccessTier.Anonymous, ui, settings);
                Assert.EndsWith("/moAdminRegistration.aspx", site.Context.Response.RedirectLocation);

                // A signed-in admin without a licence opening the login page is redirected to
                // licence activation.
                OnboardingGate.EnforceOnboardingPage(site.Context.Response, OnboardingPageKind.Login, OnboardingAccessTier.AuthenticatedPendingLicense, ui, settings);
                Assert.EndsWith("/moLicenseActivation.aspx", site.Context.Response.RedirectLocation);
            }
        }

        [Fact]
        public async Task PreparedTrialKeyActivatesOnlyWithItsOwnExpiry()
        {
            using (var site = new TestSite())
            {
                var trial = site.Get<ITrialLicenseService>();
                var activate = site.Get<IActivateLicenseUseCase>();
                var crypto = site.Get<IConfigCryptoService>();
                // The prepared key stays offered for download until it has been activated.
                var key = trial.PrepareRegistrationLicense();
                Assert.True(trial.ShouldShowDownloadKey());

                // A key encrypted by the same service but carrying a different expiry (30 days
                // from now) is refused, as is text that is not a key at all. Neither makes the
                // licence operational.
                var otherExpiry = crypto.Encrypt(DateTime.UtcNow.AddDays(30).ToString(new CultureInfo("en-US")));
                Assert.False((await activate.ExecuteAsync(otherExpiry)).Success);
                Assert.False((await activate.ExecuteAsync("not a key")).Success);
                Assert.False(IsOperational(site));

                Assert.True((await activate.ExecuteAsync(key)).Success);
                Assert.True(IsOperational(site));
                Assert.False(trial.ShouldShowDownloadKey());
            }
        }

        [Fact]
        public void ExpiredTrialStaysActivatedButIsNotOperationalAndIsAnnounced()
        {
            using (var site = new TestSite())
            {
                // The expiry is one day in the past, formatted with the en-US culture that the
                // other key strings here also use.
                var expiry = DateTime.UtcNow.AddDays(-1).ToString(new CultureInfo("en-US"));
                site.Get<ISettingsRepository>().Set("sml_lk", LicenseKeyHelper.EncryptTrial(site.Get<IConfigCryptoService>(), expiry));

                // A stored licence stays active, but past its expiry it is not operational. Single
                // requires exactly one active notification, and it must be LicenseExpired.
                Assert.True(OnboardingGate.IsLicenseActive(site.Get<ISettingsRepository>(), site.Get<IPluginProfile>(), site.Get<IConfigCryptoService>()));
                Assert.False(IsOperational(site));
                Assert.Equal(PluginAdminNotificationType.LicenseExpired,
                    site.Get<IPluginAdminNotificationService>().GetActiveNotifications().Single().Type);
            }
        }

        [Fact]
        public void PremiumBuildResolvesWhatTheModuleTheLoginHookAndThePagesResolve()
        {
            using (var site = new TestSite(database: true, edition: PluginEdition.Premium))
            {
                // GetRequiredService throws when a type has no registration, so any entry that
                // fails to resolve fails the test.
                foreach (var service in new[]
                {
                    typeof(IPluginJobScheduler), typeof(IPaidMaintenanceOrchestrator), typeof(IKenticoLoginEvaluator),
                    typeof(IKenticoLoginFlowService), typeof(ITfaInvocationEvaluator), typeof(ITfaService), typeof(IAdminLoginUseCase),
                    typeof(IActivateLicenseUseCase), typeof(IAccountSetupService), typeof(ISubmitContactQueryUseCase),
                })
                {
                    Assert.NotNull(site.Provider.GetRequiredService(service));
                }
            }
        }

        /// <summary>
        /// This is distinct from IsLicenseActive: an expired trial is active but not operational.
        /// </summary>
        private static bool IsOperational(TestSite site) => OnboardingGate.IsLicenseOperational(
            site.Get<ISettingsRepository>(), site.Get<IPluginProfile>(), site.Get<IConfigCryptoService>());
    }
}
