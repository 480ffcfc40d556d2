/*
 * Runs the admin-facing use cases end to end against the running services. Each test opens its own
 * disposable TestSite and calls UseServicesStandIn before resolving any service, and the
 * database-backed tests pass database: true. A test resolves a use case or service from the site,
 * drives it, and checks both the result and the state it leaves behind, such as stored settings,
 * session state or method configuration. Codes sent by email are never returned to the caller, so
 * CodeSentTo reads them back from the services' outbox file, which is also shared with the other
 * test project.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using Xunit;

namespace KenticoMFA.Tests
{
    /// <summary>
    /// The maker's trial API and OTP gateway, as the plug-in uses them, against stubs/Services
    /// (started by scripts/test; accounts as in its data.json). Codes are read from its outbox.
    /// </summary>
    public class TrialApiTests
    {
        [Fact]
        public async Task ANewAdminRegistersAnotherPasswordIsRefusedAndLaterLoginsCheckTheStoredHash()
        {
            using (var site = new TestSite())
            {
                site.UseServicesStandIn();
                // A fresh address on every run means the first registration always meets an unused
                // account, so it succeeds even if earlier runs left accounts behind.
                var email = "admin" + Guid.NewGuid().ToString("N") + "@example.test";
                var register = site.Get<IRegisterTrialAdminUseCase>();

                Assert.True((await register.ExecuteAsync(email, "first-password")).Success);
                // Successful registration writes the admin's email under the "userid" setting,
                // which the OTP test below sets by hand to reach the same state.
                Assert.Equal(email, site.Get<ISettingsRepository>().Get("userid"));
                // A second registration of the same address with a different password is refused
                // with this exact message rather than overwriting the account.
                Assert.Equal("PasswordNotMatched", (await register.ExecuteAsync(email, "other-password")).Message);

                var login = site.Get<IAdminLoginUseCase>();
                Assert.False((await login.ExecuteAsync(email, "other-password")).Success);
                // A failed login must leave the session unauthenticated, not half signed in.
                Assert.False(site.Get<ISessionAdminContext>().IsAuthenticated);
                Assert.True((await login.ExecuteAsync(email, "first-password")).Success);
                Assert.Equal(email, site.Get<ISessionAdminContext>().AdminEmail);
            }
        }

        [Fact]
        public async Task ASupportQueryIsSubmittedOnlyWithNameEmailAndMessage()
        {
            using (var site = new TestSite())
            {
                site.UseServicesStandIn();
                var query = site.Get<ISubmitContactQueryUseCase>();

                Assert.True((await query.ExecuteAsync(new ContactUsQueryRequest { Name = "Admin", Email = "admin@example.test", Message = "How do I add SMS?" })).Success);
                Assert.False((await query.ExecuteAsync(new ContactUsQueryRequest { Name = "Admin", Email = "admin@example.test", Message = " " })).Success);
            }
        }

        [Fact]
        public async Task AnEmailOtpSentForTheAdminVerifiesOnlyWithItsCodeAndConfiguresTheMethod()
        {
            using (var site = new TestSite(database: true))
            {
                // The plug-in's tables must exist before the settings repository and the TFA
                // service write to them.
                site.Get<IPluginDatabaseInitializer>().EnsureInitialized();
                site.UseServicesStandIn();
                // Stores an admin id the way registration does, so the Admin flow finds a
                // registered admin.
                site.Get<ISettingsRepository>().Set("userid", "admin@example.test");
                var tfa = site.Get<ITfaService>();
                var email = "otp" + Guid.NewGuid().ToString("N") + "@example.test";

                var sent = await tfa.SendOtpAsync(new TfaSendOtpRequest { Flow = TfaValidationFlow.Admin, MethodKey = "OTP over Email", Email = email });
                Assert.True(sent.Success, sent.Message);
                var code = CodeSentTo(email);
                var check = new TfaValidateOtpRequest { Flow = TfaValidationFlow.Admin, MethodKey = "OTP over Email", Email = email, TransactionId = sent.TransactionId };

                // Chooses a code that cannot be the real one: normally "000000", or "111111" if
                // the real code happens to be "000000".
                check.Code = code == "000000" ? "111111" : "000000";
                Assert.False((await tfa.ValidateOtpAsync(check)).Success);
                // A failed validation must not mark the method as configured; only the successful
                // check afterwards does.
                Assert.False(tfa.IsMethodConfigured("OTP over Email"));
                check.Code = code;
                Assert.True((await tfa.ValidateOtpAsync(check)).Success);
                Assert.True(tfa.IsMethodConfigured("OTP over Email"));
            }
        }

        [Fact]
        public async Task TheMakerKeysStoredAtLicenceLoginReachTheEmailGateway()
        {
            using (var site = new TestSite(database: true))
            {
                site.UseServicesStandIn();
                var settings = site.Get<ISettingsRepository>();
                // Writes the customer key and API key where licence login leaves them; the
                // orchestrator has no other source for them, so the send succeeds only if it reads
                // these settings.
                settings.Set("admin_customer_key", "100001");
                settings.Set("admin_api_key", "maker-api-key-100001");
                var email = "gateway" + Guid.NewGuid().ToString("N") + "@example.test";
                var context = new TfaContext { Email = email };

                var sent = await site.Get<ITwoFactorMethodOrchestrator>().SendCodeAsync(TfaMethodType.EmailOtp, context);
                Assert.Equal(TfaResultStatus.Success, sent.Status);
                // Verification is tied to the send by the transaction id the gateway returned, so
                // it is carried into the same context together with the code.
                context.TransactionId = sent.TransactionId;
                context.Code = CodeSentTo(email);
                Assert.Equal(TfaResultStatus.Success, (await site.Get<ITwoFactorMethodOrchestrator>().VerifyAsync(TfaMethodType.EmailOtp, context)).Status);
            }
        }

        internal static string CodeSentTo(string recipient)
        {
            // SERVICES_OUTBOX overrides the location; otherwise the outbox is found under the
            // solution root.
            var path = Environment.GetEnvironmentVariable("SERVICES_OUTBOX");
            if (path == null)
            {
                var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries until the directory holding Program.slnx, the
                // solution root that contains .run/services.
                while (!File.Exists(Path.Combine(root.FullName, "Program.slnx")))
                {
                    root = root.Parent;
                }

                path = Path.Combine(root.FullName, ".run", "services", "outbox.jsonl");
            }

            // Matches the raw line text, so it relies on compact JSON with no space after the
            // colon. Last picks the newest message to the recipient when there are several.
            var line = File.ReadAllLines(path).Last(l => l.Contains("\"to\":\"" + recipient + "\""));
            // Group 1 is the digits after "code is" or "code is:", e.g. "Your code is 482913."
            // gives "482913".
            return Regex.Match(line, @"code is:? (\d+)").Groups[1].Value;
        }
    }
}
