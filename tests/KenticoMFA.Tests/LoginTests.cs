/*
 * Drives a Kentico user's sign-in end to end. Each step builds a fresh HttpContext that shares one
 * session, begins a plug-in request scope and calls the logon page's password check, which raises
 * the authentication event the registered hook handles. The tests then read the redirect set by
 * the hook or the login flow service, and the session values kept between requests. They cover the
 * decision made at sign-in (continue, licence error, configure or validate), completion only after
 * a verified code with a return to the requested page, and email OTP bound to the transaction sent
 * to the pending user.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using CMS.Membership;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.Services;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Entities;
using melroNix.Kentico.MFA.Infrastructure.Kentico;
using OtpNet;
using TestHelpers;
using Xunit;

namespace KenticoMFA.Tests
{
    /// <summary>
    /// A Kentico user's sign-in through the plug-in's hook on Kentico's authentication event (the
    /// stand-in's logon page raises it with the user store of stubs/Kentico), one browser session.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// One in-process session is kept for a whole test, so values stored during one request are
        /// visible to the next, as a browser's session cookie would carry them.
        /// </summary>
        private readonly IHttpSessionState _session = new HttpSessionStateContainer("test-session",
            new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
            HttpCookieMode.UseCookies, SessionStateMode.InProc, false);

        /// <summary>
        /// Holds the context of the latest request. Request sets it and the assertions read its
        /// response.
        /// </summary>
        private HttpContext _context;

        /// <summary>
        /// Runs once for the type before any test, so the hook is attached before the first sign-in
        /// raises the event.
        /// </summary>
        static LoginTests()
        {
            KenticoLoginHook.Register();
            // The application's virtual path, as ASP.NET on Mono reads it.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        [Fact]
        public async Task SignInContinuesWithTwoFactorOffEndsInTheLicenceErrorAndOtherwiseGoesToConfigureThenValidate()
        {
            using (var site = await SiteWithLicence(activate: false))
            {
                // With two-factor off, the sign-in goes through even though no licence has been
                // activated: the user is returned and no redirect is set.
                Assert.NotNull(SignIn(site, "jdoe", "jdoe"));
                Assert.Null(_context.Response.RedirectLocation);

                site.Get<ITfaService>().SetGlobalTfaEnabled(0, true);
                SignIn(site, "jdoe", "jdoe");
                // Once two-factor is on, an unlicensed site sends the user to the LCF_FAILED error
                // instead of letting them continue.
                Assert.EndsWith("?moerror=LCF_FAILED", _context.Response.RedirectLocation);

                await Activate(site);
                // After activation the administrator is let through with no redirect. The ordinary
                // user below has no configured method and is sent to configure.
                SignIn(site, "administrator", "admin");
                Assert.Null(_context.Response.RedirectLocation);

                SignIn(site, "jdoe", "jdoe");
                Assert.EndsWith("?invokeMFA=true", _context.Response.RedirectLocation);
                Assert.Equal(TfaInvocationAction.RedirectConfigure, Invocation(site));

                // A later pending user without an id or phone gets none of the earlier one's.
                site.Get<IKenticoLoginFlowService>().ExecuteBeginMfaFlow(_context, new KenticoLoginEvaluation { User = new KenticoLoginContext { UserName = "asmith" } });
                var keys = site.Get<IMotfaSettingsRepository>().Get(0);
                var session = site.Get<IMOSessionStore>();
                Assert.Equal(("", ""), (session.Get(keys.TFAPendingUserIdKey), session.Get(keys.TFAPendingUserPhoneKey)));
                // Signs the first user in again so the session holds that user as pending before
                // the configured record is saved.
                SignIn(site, "jdoe", "jdoe");

                // Marking the record as configured with an authenticator method changes the
                // evaluator's decision from configure to validate.
                site.Get<IMotfaUserRepository>().Update(new MOTFAUser
                {
                    UserId = 65, UserName = "jdoe", IsTfaConfigured = true, MethodsConfigured = "Google Authenticator"
                });
                Assert.Equal(TfaInvocationAction.RedirectValidate, Invocation(site));
            }
        }

        [Fact]
        public async Task SignInCompletesOnlyOnceTheCodeIsVerifiedAndReturnsToThePageFirstAskedFor()
        {
            using (var site = await SiteWithLicence())
            {
                var tfa = site.Get<ITfaService>();
                var flow = site.Get<IKenticoLoginFlowService>();
                tfa.SetGlobalTfaEnabled(0, true);
                // The ReturnUrl in the query is carried through the flow, and completion redirects
                // to it at the end.
                SignIn(site, "jdoe", "jdoe", "ReturnUrl=%2fsecret%2fpage.aspx");
                // Validating during EndUserConfig sets the authenticator up but does not count as
                // verifying this sign-in.
                var app = new Totp(Base32Encoding.ToBytes(tfa.BeginAuthenticatorSetup(TfaValidationFlow.EndUserConfig).ManualEntryKey));
                Assert.True((await tfa.ValidateTotpAsync(Code(TfaValidationFlow.EndUserConfig, app.ComputeTotp()))).Success);

                // Presenting mfaverified=true without a code validated under EndUserValidation is
                // refused with moerror=unknown and no auth cookie, although
                // TryCompleteKenticoLogin still returns true.
                Request(site, "mfaverified=true");
                Assert.True(flow.TryCompleteKenticoLogin(_context));
                Assert.Contains("moerror=unknown", _context.Response.RedirectLocation);
                Assert.Empty(_context.Response.Cookies);

                // A wrong code is rejected. The right one returns a redirect carrying
                // mfaverified=true, which the next request presents.
                Assert.False((await tfa.ValidateTotpAsync(Code(TfaValidationFlow.EndUserValidation, "000000"))).Success);
                var verified = await tfa.ValidateTotpAsync(Code(TfaValidationFlow.EndUserValidation, app.ComputeTotp()));
                Assert.EndsWith("?mfaverified=true", verified.RedirectUrl);

                // A completion that fails leaves no verified flag for a later sign-in in this session.
                Request(site, "mfaverified=true");
                // This service uses the same settings and session but a platform whose
                // CompleteLogin throws. The call does not throw, and it must clear the verified
                // state instead of leaving it for the next sign-in.
                var failing = new KenticoLoginFlowService(new FailingSignIn(), site.Get<IMotfaSettingsRepository>(), site.Get<IMOSessionStore>(), null);
                Assert.True(failing.TryCompleteKenticoLogin(_context));
                // A fresh sign-in followed by mfaverified=true, with no new code, is refused
                // again, which shows the failed completion left nothing behind.
                SignIn(site, "jdoe", "jdoe", "ReturnUrl=%2fsecret%2fpage.aspx");
                Request(site, "mfaverified=true");
                flow.TryCompleteKenticoLogin(_context);
                Assert.Contains("moerror=unknown", _context.Response.RedirectLocation);
                Assert.True((await tfa.ValidateTotpAsync(Code(TfaValidationFlow.EndUserValidation, app.ComputeTotp()))).Success);

                // After a new valid code, completion redirects to the decoded ReturnUrl and writes
                // a forms-authentication cookie whose ticket names the user.
                Request(site, "mfaverified=true");
                Assert.True(flow.TryCompleteKenticoLogin(_context));
                Assert.Equal("/secret/page.aspx", _context.Response.RedirectLocation);
                Assert.Equal("jdoe", System.Web.Security.FormsAuthentication.Decrypt(_context.Response.Cookies[0].Value).Name);

                // The verification is used up, so presenting mfaverified=true again is refused.
                Request(site, "mfaverified=true");
                flow.TryCompleteKenticoLogin(_context);
                Assert.Contains("moerror=unknown", _context.Response.RedirectLocation);
            }
        }

        [Fact]
        public async Task AnEmailCodeVerifiesTheSignInOnlyUnderTheTransactionSentToThePendingUser()
        {
            using (var site = await SiteWithLicence())
            {
                // Routes OTP sending through UseServicesStandIn so that TrialApiTests.CodeSentTo
                // can read back the code each address received.
                site.UseServicesStandIn();
                var tfa = site.Get<ITfaService>();
                tfa.SetGlobalTfaEnabled(0, true);
                // The address is unique to each run, so the code read back for it belongs only to
                // this transaction.
                var elsewhere = "elsewhere" + Guid.NewGuid().ToString("N") + "@example.test";
                var other = await site.Get<ITrialRegistrationApi>().SendOtpAsync(elsewhere, "EMAIL");
                var check = new TfaValidateOtpRequest { Flow = TfaValidationFlow.EndUserValidation, MethodKey = "OTP over Email", Email = "jdoe@example.com" };
                SignIn(site, "jdoe", "jdoe");

                // This is a genuine code, but under a transaction sent to another address, so it
                // must not verify the pending user.
                check.TransactionId = other.TransactionId;
                check.Code = TrialApiTests.CodeSentTo(elsewhere);
                Assert.False(PageAsync.Run(() => tfa.ValidateOtpAsync(check)).Success);
                // A transaction sent through the TFA service to the pending user's email, together
                // with the code that address received, completes the sign-in.
                check.TransactionId = PageAsync.Run(() => tfa.SendOtpAsync(new TfaSendOtpRequest { Flow = check.Flow, MethodKey = check.MethodKey, Email = check.Email })).TransactionId;
                check.Code = TrialApiTests.CodeSentTo("jdoe@example.com");
                Assert.EndsWith("?mfaverified=true", PageAsync.Run(() => tfa.ValidateOtpAsync(check)).RedirectUrl);
            }
        }

        /// <summary>
        /// Creates a site with database access and opens a first request, so a scope and an
        /// HttpContext exist. It then initialises the plug-in tables and, unless activate is false,
        /// activates the prepared trial licence. The caller owns the returned site and must dispose
        /// it.
        /// </summary>
        private async Task<TestSite> SiteWithLicence(bool activate = true)
        {
            var site = new TestSite(database: true);
            Request(site, "");
            site.Get<IPluginDatabaseInitializer>().EnsureInitialized();
            if (activate)
            {
                await Activate(site);
            }

            return site;
        }

        /// <summary>
        /// Activates with the key the trial service prepares, and fails the test if activation does
        /// not succeed.
        /// </summary>
        private static async Task Activate(TestSite site) =>
            Assert.True((await site.Get<IActivateLicenseUseCase>().ExecuteAsync(site.Get<ITrialLicenseService>().PrepareRegistrationLicense())).Success);

        /// <summary>
        /// A new request of this session to the logon page, served by the site's services.
        /// </summary>
        private void Request(TestSite site, string query)
        {
            // The URL is always the logon page; only the query changes between steps.
            var context = new HttpContext(new HttpRequest("logon.aspx", "http://localhost/CMSPages/logon.aspx", query),
                new HttpResponse(new StringWriter()));
            // Attaching the shared session is what lets pending-user and verification values
            // survive from one request to the next.
            SessionStateUtility.AddHttpSessionStateToContext(context, _session);
            HttpContext.Current = _context = context;
            // Begins the plug-in's request scope on the site's provider for this context, as each
            // served request would.
            PluginServiceScope.BeginRequestScope(site.Provider);
        }

        /// <summary>
        /// The logon page's password check, which raises the authentication event.
        /// </summary>
        private UserInfo SignIn(TestSite site, string userName, string password, string query = "")
        {
            Request(site, query);
            return AuthenticationHelper.AuthenticateUser(userName, password);
        }

        /// <summary>
        /// Asks the evaluator what it would do for the current request. It is read after a sign-in
        /// has left a pending user in the session.
        /// </summary>
        private TfaInvocationAction Invocation(TestSite site) =>
            site.Get<ITfaInvocationEvaluator>().Evaluate(_context).Action;

        private static TfaValidateRequest Code(TfaValidationFlow flow, string code) =>
            new TfaValidateRequest { Flow = flow, MethodKey = "Google Authenticator", Code = code };

        /// <summary>
        /// A platform whose sign-in fails.
        /// </summary>
        private sealed class FailingSignIn : IPlatformAuthService
        {
            public void SignOut(HttpContext context)
            {
            }

            public void CompleteLogin(HttpContext context, string userName, string returnUrl) => throw new InvalidOperationException();
        }
    }
}
