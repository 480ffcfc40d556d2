/*
 * Walks the AD integration's admin onboarding through its stages. After each change of state it
 * asks OnboardingGate which page an entering admin is sent to and which access tier the session
 * holds. Both helpers resolve their services from the same TestSite on every call, so each
 * assertion sees the settings and session written just before it. The first test runs from no
 * selected database to registration and then login. The second runs from a signed-in admin without
 * a licence to activation and then the AD connection page.
 */
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Web;
using Xunit;

namespace KenticoADIntegration.Tests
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
            using (var site = new TestSite(selectDatabase: false))
            {
                Assert.Equal(OnboardingAccessTier.Anonymous, Tier(site));
                Assert.Equal(PluginContentPaths.DbSelectionPage, EntryRedirect(site));

                // Saving the selected connection string is what moves the admin on to
                // registration. It is also expected to seed a non-empty TrialRegistrationUrl
                // setting.
                site.Get<IConnectionStringService>().SaveSelectedConnectionString(site.ConnectionStringName);
                Assert.Equal(PluginContentPaths.AdminRegistrationPage, EntryRedirect(site));
                Assert.NotEmpty(site.Get<ISettingsRepository>().Get("TrialRegistrationUrl"));

                // A stored userid counts as a registered admin, so the entry page becomes login.
                site.Get<ISettingsRepository>().Set("userid", "admin@example.test");
                Assert.Equal(PluginContentPaths.AdminLoginPage, EntryRedirect(site));
            }
        }

        [Fact]
        public async Task SignedInAdminWithoutLicenceGoesToActivationAndWithTheTrialKeyToTheAdConnection()
        {
            using (var site = new TestSite())
            {
                site.Get<ISessionAdminContext>().SetAdminEmail("admin@example.test");
                Assert.Equal(OnboardingAccessTier.AuthenticatedPendingLicense, Tier(site));
                Assert.Equal(PluginContentPaths.LicenseActivationPage, EntryRedirect(site));

                // Preparing the trial key leaves the tier unchanged. Only a successful
                // ExecuteAsync with that key moves the session to FullyOnboarded, which sends the
                // admin to the AD connection page.
                var key = site.Get<ITrialLicenseService>().PrepareRegistrationLicense();
                Assert.Equal(OnboardingAccessTier.AuthenticatedPendingLicense, Tier(site));
                Assert.True((await site.Get<IActivateLicenseUseCase>().ExecuteAsync(key)).Success);

                Assert.Equal(OnboardingAccessTier.FullyOnboarded, Tier(site));
                Assert.Equal(PluginContentPaths.AdConnectionPage, EntryRedirect(site));
            }
        }
    }
}
