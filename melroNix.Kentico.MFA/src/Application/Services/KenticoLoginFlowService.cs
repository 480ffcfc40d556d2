/*
 * Carries out the login outcomes chosen by the evaluator and finishes the platform login once MFA
 * has succeeded. The licence-failure and begin-MFA paths both sign the platform user out and
 * redirect to the forms login URL with a query flag. The begin-MFA path first writes the pending
 * user's id, name, email, phone, admin flag and return URL into the session, under keys taken from
 * the default site's settings. TryCompleteKenticoLogin later reads the name and return URL back,
 * requires the verified flag, clears all of that state, and asks the platform service to sign the
 * user in. The session store is the only state shared between the two halves, so
 * PersistPendingUser must have run earlier in the same session for completion to find a user.
 */
using System;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Entities;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using System.Threading;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Application.Services
{
    /// <summary>
    /// Kentico-specific login redirects and post-MFA completion (delegates platform bits to <see cref="IPlatformAuthService"/>).
    /// </summary>
    public sealed class KenticoLoginFlowService : IKenticoLoginFlowService
    {
        private readonly IPlatformAuthService _platformAuth;
        private readonly IMotfaSettingsRepository _motfaSettings;
        private readonly IMOSessionStore _sessionStore;
        private readonly IPluginLogger _logger;

        public KenticoLoginFlowService(
            IPlatformAuthService platformAuth,
            IMotfaSettingsRepository motfaSettings,
            IMOSessionStore sessionStore,
            IPluginLogger logger)
        {
            _platformAuth = platformAuth;
            _motfaSettings = motfaSettings;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        public void ExecuteLicenseFailure(System.Web.HttpContext context)
        {
            if (context == null)
            {
                return;
            }

            // The password login that just succeeded is undone first; the error code reaches the
            // login page as moerror=LCF_FAILED.
            _platformAuth.SignOut(context);
            var loginUrl = PluginUtils.GetFormsAuthenticationLoginUrl(null);
            // Passing false means the response is not ended here, so no ThreadAbortException is
            // raised and the caller's code after this call still runs.
            context.Response.Redirect(
                $"{loginUrl}?moerror=LCF_FAILED",
                false);
        }

        public void ExecuteBeginMfaFlow(System.Web.HttpContext context, KenticoLoginEvaluation evaluation)
        {
            if (context == null || evaluation?.User == null)
            {
                return;
            }

            // If sign-out throws, the method logs the error and returns without storing the
            // pending user or redirecting, so the request carries on as if no action were taken.
            try
            {
                _platformAuth.SignOut(context);
            }
            catch (Exception exception)
            {
                _logger?.LogError("Kentico sign-out failed before MFA flow.", exception);
                return;
            }

            // The pending user is written only after sign-out has succeeded and before the
            // redirect to the login page with invokeMFA=true, whose later requests read these
            // values.
            PersistPendingUser(evaluation.User);
            var loginUrl = PluginUtils.GetFormsAuthenticationLoginUrl(null);
            context.Response.Redirect(
                $"{loginUrl}?invokeMFA=true",
                false);
        }

        /// <summary>
        /// Returns false only for a null context; true means the request has been handled, by an
        /// error redirect or by the platform login.
        /// </summary>
        public bool TryCompleteKenticoLogin(System.Web.HttpContext context)
        {
            if (context == null)
            {
                return false;
            }

            if (!IsTfaVerified())
            {
                _logger?.LogWarning("mfaverified request rejected: TFA is not verified in session.");
                RedirectError(context, PluginConstants.MoErrorUnknown);
                return true;
            }

            var settings = _motfaSettings.Get(PluginConstants.DefaultSiteId);
            // The pending email stands in when the stored name is blank, so a user saved with only
            // an email can still be signed in.
            var userName = _sessionStore.Get(settings.TFAPendingUserNameKey);
            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = _sessionStore.Get(settings.TFAPendingUserEmailKey);
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                _logger?.LogWarning("mfaverified request rejected: pending username not found.");
                RedirectError(context, PluginConstants.MoErrorUsernameNotFound);
                return true;
            }

            // Without a stored return URL the user is sent to the site root.
            var returnUrl = _sessionStore.Get(PluginConstants.KenticoReturnUrlSessionKey);
            if (string.IsNullOrWhiteSpace(returnUrl))
            {
                returnUrl = "/";
            }

            // The pending data and the verified flag are cleared before the login is attempted, so
            // neither a failed attempt nor a later sign-in in this session can reuse them.
            ClearPendingUser(settings);
            _sessionStore.Clear(PluginConstants.IsTfaVerifiedSessionKey);

            try
            {
                _logger?.LogInformation("TFA validation successful; completing Kentico login for user.");
                _platformAuth.CompleteLogin(context, userName, returnUrl);
                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger?.LogError("Kentico post-MFA login failed.", exception);
                // The pending data and the flag were already cleared above, so after this error
                // the user has to sign in again from the start.
                RedirectError(context, PluginConstants.MoErrorUnknown);
                return true;
            }
        }

        private bool IsTfaVerified()
        {
            // Same rule as in the evaluator: "true" in any case counts as verified, and anything
            // else does not.
            return string.Equals(_sessionStore.Get(PluginConstants.IsTfaVerifiedSessionKey), "true",
                StringComparison.OrdinalIgnoreCase);
        }

        private static void RedirectError(System.Web.HttpContext context, string errorCode)
        {
            // The error code is turned into a URL by the redirect builder, and MoRedirect sends
            // the response there.
            var url = TfaErrorRedirectBuilder.Build(errorCode, null);
            MoRedirect.To(context.Response, url);
        }

        private void PersistPendingUser(KenticoLoginContext user)
        {
            // The key names come from the default site's settings, the same ones that
            // TryCompleteKenticoLogin and the invocation evaluator read.
            var settings = _motfaSettings.Get(PluginConstants.DefaultSiteId);
            // A user id of zero or less is not stored (nor one left by an earlier attempt), which
            // leaves the lookup to go by user name.
            if (user.UserId > 0)
            {
                _sessionStore.Save(settings.TFAPendingUserIdKey, user.UserId.ToString());
            }
            else
            {
                _sessionStore.Clear(settings.TFAPendingUserIdKey);
            }

            // Name and email are always written, with blank values stored as empty strings, so
            // values left from an earlier attempt are overwritten.
            _sessionStore.Save(settings.TFAPendingUserNameKey, user.UserName ?? string.Empty);
            _sessionStore.Save(settings.TFAPendingUserEmailKey, user.Email ?? string.Empty);
            // A blank phone clears the key instead of storing an empty value.
            if (!string.IsNullOrWhiteSpace(user.Phone))
            {
                _sessionStore.Save(settings.TFAPendingUserPhoneKey, user.Phone);
            }
            else
            {
                _sessionStore.Clear(settings.TFAPendingUserPhoneKey);
            }

            // The admin flag is stored as the text "true" or "false", which later readers compare
            // as a string.
            _sessionStore.Save(PluginConstants.IsAdminSessionKey, user.IsAdmin ? "true" : "false");
            // The return URL is written only when the login context supplies one.
            if (!string.IsNullOrWhiteSpace(user.ReturnUrl))
            {
                _sessionStore.Save(PluginConstants.KenticoReturnUrlSessionKey, user.ReturnUrl);
            }
        }

        /// <summary>
        /// Removes every key that PersistPendingUser may write, including the admin flag and the
        /// return URL.
        /// </summary>
        private void ClearPendingUser(MOTFASettings settings)
        {
            _sessionStore.Clear(settings.TFAPendingUserIdKey);
            _sessionStore.Clear(settings.TFAPendingUserNameKey);
            _sessionStore.Clear(settings.TFAPendingUserEmailKey);
            _sessionStore.Clear(settings.TFAPendingUserPhoneKey);
            _sessionStore.Clear(PluginConstants.IsAdminSessionKey);
            _sessionStore.Clear(PluginConstants.KenticoReturnUrlSessionKey);
        }
    }
}
