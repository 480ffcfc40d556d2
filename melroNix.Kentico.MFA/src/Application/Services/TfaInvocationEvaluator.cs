/*
 * Decides for each end-user request whether to do nothing, show an error, send the user to TFA
 * configuration, or send them to TFA validation. It relies on the pending user that the login flow
 * stored in the session. Checks run in a fixed order: no request, a request for one of the TFA
 * pages, an unconfigured database, a verified session, TFA not required for the stored admin flag,
 * and the licence; each of these except the licence gives no action. Then it resolves the pending
 * user by id, falling back to name, and returns Configure when no user is found or their TFA is
 * not set up, and Validate otherwise.
 */
using System;
using System.Web;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Entities;

namespace melroNix.Kentico.MFA.Application.Services
{
    /// <summary>
    /// Decides how the current end-user request should be handled for two-factor authentication.
    /// </summary>
    public sealed class TfaInvocationEvaluator : ITfaInvocationEvaluator
    {
        private readonly IConnectionStringService _connection;
        private readonly IMotfaSettingsRepository _motfaSettings;
        private readonly IMotfaUserRepository _userRepository;
        private readonly IMOSessionStore _sessionStore;
        private readonly ITfaService _tfaService;
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IConfigCryptoService _crypto;

        public TfaInvocationEvaluator(
            IConnectionStringService connection,
            IMotfaSettingsRepository motfaSettings,
            IMotfaUserRepository userRepository,
            IMOSessionStore sessionStore,
            ITfaService tfaService,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto)
        {
            _connection = connection;
            _motfaSettings = motfaSettings;
            _userRepository = userRepository;
            _sessionStore = sessionStore;
            _tfaService = tfaService;
            _settings = settings;
            _profile = profile;
            _crypto = crypto;
        }

        public TfaInvocationResult Evaluate(HttpContext context)
        {
            if (context?.Request == null)
            {
                return TfaInvocationResult.NoAction();
            }

            // Requests for the configuration and validation pages are never sent anywhere else, so
            // those pages can be served while the flow is running.
            if (IsEndUserTfaPage(context.Request))
            {
                return TfaInvocationResult.NoAction();
            }

            if (!_connection.IsConfigured)
            {
                return TfaInvocationResult.NoAction();
            }

            const int siteId = PluginConstants.DefaultSiteId;
            // The settings supply the session key names used later to read the pending user.
            var settings = _motfaSettings.Get(siteId);
            // Here the verified flag must equal "true" exactly, with case counting.
            if (_sessionStore.Get(PluginConstants.IsTfaVerifiedSessionKey) == "true")
            {
                return TfaInvocationResult.NoAction();
            }

            // A missing admin flag counts as a non-admin user, so the non-admin TFA setting
            // applies.
            var isAdmin = string.Equals(_sessionStore.Get(PluginConstants.IsAdminSessionKey), "true",
                StringComparison.OrdinalIgnoreCase);
            if (!IsTfaRequiredForUser(siteId, isAdmin))
            {
                return TfaInvocationResult.NoAction();
            }

            if (!Web.OnboardingGate.IsLicenseOperational(_settings, _profile, _crypto))
            {
                return TfaInvocationResult.Error("LCF_FAILED", true);
            }

            var userId = _sessionStore.Get(settings.TFAPendingUserIdKey);
            var userName = _sessionStore.Get(settings.TFAPendingUserNameKey);
            var email = _sessionStore.Get(settings.TFAPendingUserEmailKey);
            // The email takes the place of the user name when the name is blank, so it can be used
            // for the name lookup below.
            if (string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(email))
            {
                userName = email;
            }

            var pendingUserId = 0;
            // A failed parse leaves the id at zero: null or "abc" gives 0, and "42" gives 42.
            int.TryParse(userId, out pendingUserId);
            // The error is returned only when no usable id, name or email is stored, meaning there
            // is no pending user to check.
            if (pendingUserId <= 0 && string.IsNullOrWhiteSpace(userName) && string.IsNullOrWhiteSpace(email))
            {
                return TfaInvocationResult.Error(PluginConstants.MoErrorUsernameNotFound, true);
            }

            var user = ResolveMotfaUser(siteId, pendingUserId, userName);
            // A user who cannot be found is treated the same as one found without TFA set up: both
            // are sent to configuration.
            if (user == null || !user.IsTfaConfigured)
            {
                return TfaInvocationResult.Configure();
            }

            return TfaInvocationResult.Validate();
        }

        private bool IsTfaRequiredForUser(int siteId, bool isAdmin)
        {
            return isAdmin ? _tfaService.IsTfaEnabledForAdmins(siteId) : _tfaService.IsTfaEnabled(siteId);
        }

        private MOTFAUser ResolveMotfaUser(int siteId, int userId, string username)
        {
            // The id lookup comes first; when no record matches the id, the lookup falls through
            // to the user name, and it returns null when both miss.
            if (userId > 0)
            {
                var byId = _userRepository.GetByID(siteId, userId);
                if (byId != null)
                {
                    return byId;
                }
            }

            if (!string.IsNullOrWhiteSpace(username))
            {
                return _userRepository.GetByUserName(siteId, username);
            }

            return null;
        }

        private static bool IsEndUserTfaPage(System.Web.HttpRequest request)
        {
            // A null path is treated as empty; a page name matches anywhere in the path, in any
            // case, the same rule the login evaluator uses.
            var path = request.AppRelativeCurrentExecutionFilePath ?? string.Empty;
            return path.IndexOf(
                    "moConfigureTfa.aspx",
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                   path.IndexOf(
                       "moTfaValidation.aspx",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
