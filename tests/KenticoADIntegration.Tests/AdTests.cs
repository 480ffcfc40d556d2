/*
 * Tests the directory sign-in of the site integration. Each test builds a TestSite, saves LDAP
 * connection settings for the local directory with the service account, and resolves services from
 * the site's container. A login first needs an activated trial licence that has not expired, then
 * a directory bind with the user's password, then a site user of the same name. Only when all
 * three hold does it set a forms authentication cookie. The file also covers the connection test
 * and OU listing, encrypted storage of the bind password, and how attribute mapping rows override
 * the defaults.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Security;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace KenticoADIntegration.Tests
{
    /// <summary>
    /// The AD sign-in against the Active Directory stand-in that scripts/test starts (LDAP_PORT),
    /// bound with its service account, and the LDAP settings and attribute mappings it reads.
    /// </summary>
    public class AdTests
    {
        /// <summary>
        /// Connection settings for the local directory with the given bind password. The tests vary
        /// only the password, and in one case the server.
        /// </summary>
        private static LdapConnectionSettings StandIn(string password) => new LdapConnectionSettings
        {
            Server = "127.0.0.1",
            Port = int.Parse(TestSite.Env("LDAP_PORT", "10389")),
            Username = "CN=AdSync Service,OU=Service Accounts,DC=example,DC=local",
            Password = password
        };

        [Theory]
        [InlineData("none")]
        [InlineData("prepared")]
        [InlineData("expired")]
        public async Task WithoutAnActivatedTrialThatHasNotExpiredTheLoginStopsBeforeTheDirectory(string licence)
        {
            using (var site = new TestSite())
            {
                site.Get<ILdapConnectionSettingsService>().Save(StandIn("Svc-Pa55word!"));
                var settings = site.Get<ISettingsRepository>();
                var crypto = site.Get<IConfigCryptoService>();
                if (licence == "prepared")
                    site.Get<ITrialLicenseService>().PrepareRegistrationLicense();
                if (licence == "expired")
                    settings.Set("sml_lk", LicenseKeyHelper.EncryptTrial(crypto, DateTime.UtcNow.AddDays(-1).ToString(new CultureInfo("en-US"))));

                AdLoginResult result;
                // The login service is resolved from its own scope, which is disposed before the
                // assertions.
                using (var scope = site.Provider.CreateScope())
                {
                    result = await scope.ServiceProvider.GetRequiredService<IAdLoginService>().LoginAsync("jdoe", "Passw0rd!");
                }

                Assert.False(result.Success);
                // In all three cases the login stops at the licence check, before any bind with
                // the user's password.
                Assert.Contains("license is invalid or expired", result.Message);
            }
        }

        [Theory]
        [InlineData("jdoe", "Passw0rd!", null)]
        [InlineData("jdoe", "wrong", "Invalid AD credentials")]
        [InlineData("asmith", "Alice#2024", "Kentico user not found")]
        public async Task TheDirectoryChecksThePasswordThenTheKenticoUserOfThatNameIsSignedIn(string user, string password, string refusal)
        {
            using (var site = new TestSite())
            {
                site.Get<ILdapConnectionSettingsService>().Save(StandIn("Svc-Pa55word!"));
                var key = site.Get<ITrialLicenseService>().PrepareRegistrationLicense();
                // Prepares and then activates a key, so only the directory and the user lookup can
                // refuse the login.
                Assert.True((await site.Get<IActivateLicenseUseCase>().ExecuteAsync(key)).Success);

                // The cookies are read from site.Context after OnRequest returns.
                var result = site.OnRequest(services => services.GetRequiredService<IAdLoginService>().LoginAsync(user, password));
                var cookies = site.Context.Response.Cookies;

                // A null refusal marks the case that must sign in. The asmith case has the right
                // directory password but no site user of that name, so its refusal comes after the
                // directory check.
                if (refusal == null)
                {
                    Assert.True(result.Success, result.Message);
                    Assert.Equal(new[] { "jdoe", "john.doe@example.local", "John", "Doe" },
                        new[] { result.Username, result.Email, result.FirstName, result.LastName });
                    // The forms cookie must decrypt to a ticket issued for jdoe.
                    Assert.Equal("jdoe", FormsAuthentication.Decrypt(cookies[FormsAuthentication.FormsCookieName].Value).Name);
                }
                else
                {
                    Assert.False(result.Success);
                    Assert.Contains(refusal, result.Message);
                    // A refused login must set no cookie at all.
                    Assert.Empty(cookies);
                }
            }
        }

        [Theory]
        [InlineData("Svc-Pa55word!", true)]
        [InlineData("wrong", false)]
        public async Task ConnectionTestBindsWithTheServiceAccountAndTheOusAreOffered(string password, bool connects)
        {
            using (var site = new TestSite())
            {
                site.Get<ILdapConnectionSettingsService>().Save(StandIn(password));
                using (var scope = site.Provider.CreateScope())
                {
                    var directory = scope.ServiceProvider.GetRequiredService<IAdConnectionTestService>();
                    // A wrong bind password must make TestConnectionAsync return false rather than
                    // throw.
                    Assert.Equal(connects, await directory.TestConnectionAsync());
                    if (connects)
                    {
                        // Compared after sorting because the directory does not promise any order.
                        Assert.Equal(new[] { "OU=Groups,DC=example,DC=local", "OU=Service Accounts,DC=example,DC=local", "OU=Staff,DC=example,DC=local" },
                            (await directory.GetOusAsync()).OrderBy(o => o));
                    }
                }
            }
        }

        [Fact]
        public void LdapPasswordIsStoredEncryptedLoadsDecryptedAndABlankOneKeepsIt()
        {
            using (var site = new TestSite())
            {
                var ldap = site.Get<ILdapConnectionSettingsService>();
                ldap.Save(StandIn("Svc-Pa55word!"));

                string stored;
                using (var db = new KenticoAdDbContext(site.ConnectionString))
                {
                    // Reads the saved row for site 0 straight from the database, bypassing the
                    // service.
                    stored = db.AdSyncOptions.Single(o => o.SiteId == 0).Connection.Ldap.Password;
                }

                // The stored value is not the plain password, yet it decrypts back to it, and Load
                // returns it decrypted.
                Assert.NotEqual("Svc-Pa55word!", stored);
                Assert.Equal("Svc-Pa55word!", site.Get<IConfigCryptoService>().Decrypt(stored));
                Assert.Equal("Svc-Pa55word!", ldap.Load().Password);

                var edited = StandIn("");
                edited.Server = "localhost";
                // Saving with a blank password changes the other fields but keeps the stored
                // password.
                ldap.Save(edited);
                Assert.Equal("localhost", ldap.Load().Server);
                Assert.Equal("Svc-Pa55word!", ldap.Load().Password);
            }
        }

        [Fact]
        public void MappingsKeepTheDefaultsForBlankAndUnknownRowsAndMatchAttributesWithoutCase()
        {
            using (var site = new TestSite())
            {
                var mappings = site.Get<IUserAttributeMappingService>();
                // With no mapping rows, the defaults are the four basic attributes and nothing
                // else.
                Assert.Equal("Username=sAMAccountName Email=mail FirstName=givenName LastName=sn", Show(mappings.GetBasicMappings()));

                // The lower-case "email" row overrides Email without regard to case. The blank
                // FirstName row keeps the default. The unknown Department row adds nothing to the
                // basic mappings.
                site.Get<IKenticoUserMappingRepository>().CreateOrUpdateBatch(0, new[]
                {
                    new KenticoUserMapping { KenticoAttribute = "email", ADAttribute = "userPrincipalName" },
                    new KenticoUserMapping { KenticoAttribute = "FirstName", ADAttribute = " " },
                    new KenticoUserMapping { KenticoAttribute = "Department", ADAttribute = "department" }
                });
                Assert.Equal("Username=sAMAccountName Email=userPrincipalName FirstName=givenName LastName=sn", Show(mappings.GetBasicMappings()));

                // A second repository over the same config store. Writing "EMAIL" replaces the
                // existing email row instead of adding a fourth row, so the count stays at 3.
                var repository = new KenticoUserMappingRepository(site.Get<IBootstrapConfigStore>());
                repository.CreateOrUpdate(new KenticoUserMapping { SiteId = 0, KenticoAttribute = "EMAIL", ADAttribute = "proxyAddresses" });
                Assert.Equal(3, repository.GetAllBySiteId(0).Count);
                Assert.Equal("proxyAddresses", mappings.GetBasicMappings()["Email"]);
            }
        }

        /// <summary>
        /// Renders the four basic keys in a fixed order and appends "+n" for any extra keys, so
        /// five entries would end in " +1". A missing basic key makes the indexer throw.
        /// </summary>
        private static string Show(System.Collections.Generic.IReadOnlyDictionary<string, string> mappings) =>
            string.Join(" ", new[] { "Username", "Email", "FirstName", "LastName" }.Select(k => k + "=" + mappings[k])) +
            (mappings.Count == 4 ? "" : " +" + (mappings.Count - 4));
    }
}
