/*
 * Decides what should happen after the platform has accepted a user's password: leave the login
 * alone, report a licence failure, or start the MFA flow. Evaluate runs its checks in a fixed
 * order: no request, an unconfigured database, a missing user name, a session already marked
 * verified, a request already on one of the two MFA pages, TFA not required for this kind of user,
 * and finally the licence. The first check that matches returns the evaluation as created, with
 * nothing set. Only when every check passes are BeginMfaFlow and the login context written into
 * the result.
 */
using System;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Application.Services
{
    /// <summary>
    /// Decides how the login should proceed after platform authentication succeeds.
    /// </summary>
    public sealed class KenticoLoginEvaluator : IKenticoLoginEvaluator
    {
        private readonly IConnectionStringService _connection;
        private readonly IMOSessionStore _sessionStore;
        private readonly ITfaService _tfaService;
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;

        public KenticoLoginEvaluator(
            IConnectionStringService connection,
            IMOSessionStore sessionStore,
            ITfaService tfaService,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto,
            IPluginLogger logger)
        {
            _connection = connection;
            _sessionStore = sessionStore;
            _tfaService = tfaService;
            _settings = settings;
            _profile = profile;
            _crypto = crypto;
            _logger = logger;
        }

        public KenticoLoginEvaluation Evaluate(
            KenticoLoginContext loginContext,
            System.Web.HttpContext context)
        {
            // Every early exit returns this same object unchanged; only the licence check and the
            // final step set Action.
            var result = new KenticoLoginEvaluation();
            if (context?.Request == null)
            {
                return result;
            }

            if (!_connection.IsConfigured)
            {
                _logger?.LogInformation("Kentico login 2FA skipped: database connection is not configured.");
                return result;
            }

            if (loginContext == null || string.IsNullOrWhiteSpace(loginContext.UserName))
            {
                _logger?.LogInformation("Kentico login 2FA skipped: user context is missing.");
                return result;
            }

            // The verified session flag is checked before the page path, so a verified session
            // skips 2FA on any page.
            if (IsTfaVerified())
            {
                _logger?.LogInformation("Kentico login 2FA skipped: session is already TFA verified.");
                return result;
            }

            // A login raised while the request is on the configuration or validation page leaves
            // the evaluation unchanged, so the flow is not started again from inside itself.
            if (IsInMfaFlow(context))
            {
                _logger?.LogInformation("Kentico login 2FA skipped: request is already in MFA flow.");
                return result;
            }

            // Only the default site id is consulted, and admins and other users are checked
            // against separate TFA settings.
            const int siteId = PluginConstants.DefaultSiteId;
            if (!IsTfaRequiredForUser(siteId, loginContext.IsAdmin))
            {
                _logger?.LogInformation("Kentico login 2FA skipped: TFA is disabled for this user type.");
                return result;
            }

            // The licence is checked only after TFA is known to be required, so a licence problem
            // blocks only users who would have needed 2FA.
            if (!OnboardingGate.IsLicenseOperational(_settings, _profile, _crypto))
            {
                result.Action = KenticoLoginAction.LicenseFailure;
                return result;
            }

            result.Action = KenticoLoginAction.BeginMfaFlow;
            // User is attached only on this path, where the caller is expected to carry the login
            // context into the MFA flow.
            result.User = loginContext;
            return result;
        }

        private bool IsTfaVerified()
        {
            // The flag is compared with "true" without regard to case, so a missing value or any
            // other text counts as not verified.
            return string.Equals(_sessionStore.Get(PluginConstants.IsTfaVerifiedSessionKey), "true",
                StringComparison.OrdinalIgnoreCase);
        }

        private bool IsTfaRequiredForUser(int siteId, bool isAdmin)
        {
            return isAdmin ? _tfaService.IsTfaEnabledForAdmins(siteId) : _tfaService.IsTfaEnabled(siteId);
        }

        private static bool IsInMfaFlow(System.Web.HttpContext context)
        {
            // A null path is treated as empty so IndexOf cannot throw; a page name matches
            // anywhere in the path, in any case.
            var path = context.Request.AppRelativeCurrentExecutionFilePath ?? string.Empty;
            return path.IndexOf(
                    "moConfigureTfa.aspx",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                   path.IndexOf(
                       "moTfaValidation.aspx",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
