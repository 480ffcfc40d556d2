/*
 * Exercises the MFA plug-in's database-backed pieces against SQL Server reached through TestSite.
 * It covers choosing and testing a connection string during onboarding, the settings it seeds,
 * checks on the site's post-MFA endpoint, and encrypted storage of an authenticator secret. Each
 * test builds a site with database access and disposes it at the end. The assembly attribute makes
 * the tests run one at a time, because sites change the connection strings shared by the whole
 * test run.
 */
using System;
using System.Threading.Tasks;
using melroNix.Database.Service;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using OtpNet;
using Xunit;

// The sites share the test run's connection strings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KenticoMFA.Tests
{
    /// <summary>
    /// The plug-in's data on the SQL Server stand-in: the database picked in onboarding, the
    /// settings table and the two-factor tables.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void OnboardingListsTestsAndSavesTheSiteConnectionStringThenSeedsTheSettings()
        {
            using (var site = new TestSite(database: true, selectDatabase: false))
            {
                var connections = site.Get<IConnectionStringService>();
                var settings = site.Get<ISettingsRepository>();
                var wrongPassword = site.ConnectionStringName + "_WrongPassword";
                // A second entry points at the same database with the wrong password, so
                // TestConnection can be shown to fail. It is removed again before IsConfigured is
                // checked.
                TestSite.SetConnectionString(wrongPassword, TestSite.DatabaseConnectionString(site.ConnectionStringName, "wrong-password"));

                // The listed value is expected to be exactly server, port and DB. The port is read
                // from SQLSERVER_PORT, or is 14333 when that variable is unset.
                Assert.Equal($"Server=127.0.0.1,{TestSite.Env("SQLSERVER_PORT", "14333")},DB={site.ConnectionStringName}",
                    connections.GetAvailableConnectionStrings()[site.ConnectionStringName]);
                Assert.True(connections.TestConnection(site.ConnectionStringName));
                Assert.False(connections.TestConnection(wrongPassword));
                TestSite.SetConnectionString(wrongPassword, null);
                // Testing connections does not select one. IsConfigured stays false and no
                // registration URL is seeded until a string is saved.
                Assert.False(connections.IsConfigured);
                Assert.Equal("", settings.Get("TrialRegistrationUrl"));

                connections.SaveSelectedConnectionString(site.ConnectionStringName);

                Assert.True(connections.IsConfigured);
                Assert.EndsWith("/registeredcustomerdata/data", settings.Get("TrialRegistrationUrl"));
                settings.Set("userid", "admin@example.test");
                Assert.Equal("admin@example.test", settings.Get("userid"));
                // The value set as userid is read straight from the database under MFA_userid, so
                // the repository stores its keys with an MFA_ prefix.
                Assert.Equal("admin@example.test", new AdminModelRepository(site.ConnectionString).GetAdminSetting("MFA_userid"));
            }
        }

        [Fact]
        public void ThePostMfaEndpointIsSavedOnlyAsAPathOnThisSite()
        {
            using (var site = new TestSite(database: true))
            {
                site.Get<IPluginDatabaseInitializer>().EnsureInitialized();
                var admin = site.Get<ITfaAdminSettingsService>();
                // Site 0's integration settings are read once, and the same object is changed and
                // resubmitted for each candidate endpoint.
                var integration = admin.GetSiteIntegrationSettings(0);
                // Only the app-relative path is accepted. The protocol-relative URL and the
                // app-relative forms whose path begins with a second slash or a backslash are
                // rejected, since a browser may treat each of them as another host.
                foreach (var (endpoint, accepted) in new[] { ("~/Dashboard", true), ("//elsewhere.example", false), ("~//elsewhere.example", false), ("~/\\elsewhere.example", false) })
                {
                    integration.PostMfaEndpoint = endpoint;
                    Assert.Equal(accepted, admin.UpdateSiteIntegrationSettings(0, integration).Success);
                }
            }
        }

        [Fact]
        public async Task AnAuthenticatorSecretIsStoredEncryptedAndOnlyAConfiguredMethodIsEnabled()
        {
            using (var site = new TestSite(database: true))
            {
                // As the module does on every request once the database is configured.
                site.Get<IPluginDatabaseInitializer>().EnsureInitialized();
                site.Get<ISettingsRepository>().Set("userid", "admin@example.test");
                var tfa = site.Get<ITfaService>();

                var setup = tfa.BeginAuthenticatorSetup(TfaValidationFlow.Admin);
                var stored = site.Get<IMotfaUserRepository>().GetByUserName(0, "admin@example.test");
                // The stored secret differs from the one handed out and decrypts back to it, so
                // the repository holds only the encrypted form. A second setup call returns the
                // same secret, not a new one.
                Assert.NotEqual(setup.Secret, stored.AuthenticatorSharedSecretKey);
                Assert.Equal(setup.Secret, site.Get<IConfigCryptoService>().Decrypt(stored.AuthenticatorSharedSecretKey, ""));
                Assert.Equal(setup.Secret, tfa.BeginAuthenticatorSetup(TfaValidationFlow.Admin).Secret);

                // Enabling a method is ignored while it is unconfigured. The switch stays off
                // until a code has been accepted, and holds once ValidateTotpAsync succeeds.
                tfa.SetMethodEnabled("Google Authenticator", true);
                Assert.False(tfa.IsMethodEnabled("Google Authenticator"));

                // The code is computed from the manual-entry key, as an authenticator app would
                // from what a user types, so it only validates if that key matches the stored
                // secret.
                var app = new Totp(Base32Encoding.ToBytes(setup.ManualEntryKey));
                var check = new TfaValidateRequest { Flow = TfaValidationFlow.Admin, MethodKey = "Google Authenticator", Code = app.ComputeTotp() };
                Assert.True((await tfa.ValidateTotpAsync(check)).Success);
                tfa.SetMethodEnabled("Google Authenticator", true);
                Assert.True(tfa.IsMethodEnabled("Google Authenticator"));
            }
        }
    }
}
