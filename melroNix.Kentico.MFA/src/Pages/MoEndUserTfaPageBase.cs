/*
 * Supports end-user two-factor challenge pages. It rebuilds the user being challenged from
 * pending-user values in the session store, reads them under key names taken from site settings,
 * and fills gaps from the stored user record. Access needs a pending username and email in session
 * plus an operational license. Otherwise the request is redirected to the site base URL, unless a
 * redirect is already pending. Helpers report whether a method is enabled and whether the session
 * email or phone disagrees with the enrolled one.
 */
using System;
using System.Text;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Entities;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    /// <summary>
    /// Base for end-user TFA challenge pages (OTP / method selection).
    /// </summary>
    public abstract class MoEndUserTfaPageBase : MoPageBase
    {
        protected int SiteId => PluginConstants.DefaultSiteId;

        protected EndUserTfaContext LoadEndUserContext()
        {
            var settingsRepo = GetService<IMotfaSettingsRepository>();
            var sessionStore = GetService<IMOSessionStore>();
            var userRepo = GetService<IMotfaUserRepository>();
            var settings = settingsRepo?.Get(SiteId);

            var userIdStr = sessionStore?.Get(settings?.TFAPendingUserIdKey) ?? string.Empty;
            var username = sessionStore?.Get(settings?.TFAPendingUserNameKey) ?? string.Empty;
            var email = sessionStore?.Get(settings?.TFAPendingUserEmailKey) ?? string.Empty;
            var phone = sessionStore?.Get(settings?.TFAPendingUserPhoneKey) ?? string.Empty;

            if (string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(email))
            {
                username = email;
            }

            // A failed parse leaves userId at 0, which skips the id lookup below.
            int.TryParse(userIdStr, out var userId);
            MOTFAUser existingUser = null;
            if (userId > 0)
            {
                existingUser = userRepo?.GetByID(SiteId, userId);
            }

            if (existingUser == null && !string.IsNullOrWhiteSpace(username))
            {
                existingUser = userRepo?.GetByUserName(SiteId, username);
            }

            if (existingUser != null)
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    email = existingUser.Email ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(phone))
                {
                    phone = existingUser.PhoneNumber ?? string.Empty;
                }

                if (string.IsNullOrWhiteSpace(username))
                {
                    username = existingUser.UserName ?? string.Empty;
                }

                // The record's id is used only when the session gave none or gave an unparseable
                // value.
                if (userId <= 0)
                {
                    userId = existingUser.UserId;
                }
            }

            return new EndUserTfaContext
            {
                UserId = userId,
                Username = username,
                Email = email,
                Phone = phone,
                ExistingUser = existingUser
            };
        }

        /// <summary>
        /// These pages have no layout master, so they show their queued notifications themselves.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            UiNotificationHelper.FlushOnPreRenderComplete(this);
            base.OnInit(e);
        }

        protected override void EnsurePageAccess()
        {
            // A redirect already under way is left alone rather than being issued a second time.
            if (MoRedirect.IsRedirectPending(Context))
            {
                return;
            }

            if (HasRequiredEndUserSession() && IsLicenseOperational())
            {
                return;
            }

            // Failing either check sends the user to the site base URL.
            MoRedirect.To(Response, PluginUtils.GetBaseUrl());
        }

        private bool HasRequiredEndUserSession()
        {
            var settingsRepo = GetService<IMotfaSettingsRepository>();
            var sessionStore = GetService<IMOSessionStore>();
            if (settingsRepo == null || sessionStore == null)
            {
                return false;
            }

            var settings = settingsRepo.Get(SiteId);
            // Only username and email are required here; id and phone may be absent from the
            // session.
            var username = sessionStore.Get(settings.TFAPendingUserNameKey);
            var email = sessionStore.Get(settings.TFAPendingUserEmailKey);
            return !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(email);
        }

        private bool IsLicenseOperational()
        {
            return OnboardingGate.IsLicenseOperational(
                GetService<ISettingsRepository>(),
                GetService<IPluginProfile>(),
                GetService<IConfigCryptoService>());
        }

        protected bool IsMethodEnabledForEndUser(ITfaService service, string methodKey)
        {
            // A null service or a blank key returns false without calling the service.
            return service != null && !string.IsNullOrWhiteSpace(methodKey) && service.IsMethodEnabled(methodKey);
        }

        /// <summary>
        /// OTP transports must match the user's enrolled destination to avoid sending to raw session values.
        /// </summary>
        protected bool HasDestinationMismatch(EndUserTfaContext ctx, string methodKey)
        {
            // Without an enrolled user there is nothing to compare against, so no mismatch is
            // reported.
            var existing = ctx?.ExistingUser;
            if (existing == null)
            {
                return false;
            }

            if (string.Equals(methodKey, PluginConstants.OtpOverEmailKey))
            {
                return !string.IsNullOrWhiteSpace(existing.Email)
                       && !string.IsNullOrWhiteSpace(ctx.Email)
                       && !string.Equals(existing.Email.Trim(), ctx.Email.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(methodKey, PluginConstants.OtpOverSmsKey))
            {
                // Phones compare by digits only, so "+1 (555) 010-0000" matches "15550100000".
                return !string.IsNullOrWhiteSpace(existing.PhoneNumber)
                       && !string.IsNullOrWhiteSpace(ctx.Phone)
                       && !string.Equals(NormalizePhone(existing.PhoneNumber), NormalizePhone(ctx.Phone), StringComparison.Ordinal);
            }

            // Any other key, such as an authenticator method, never reports a mismatch.
            return false;
        }

        /// <summary>
        /// Keeps only the characters that char.IsDigit accepts; blank input gives an empty string.
        /// </summary>
        private static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var c in phone)
            {
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Per-request snapshot of the pending user, built by LoadEndUserContext.
        /// </summary>
        protected sealed class EndUserTfaContext
        {
            public int UserId { get; set; }

            public string Username { get; set; }

            public string Email { get; set; }

            public string Phone { get; set; }

            public MOTFAUser ExistingUser { get; set; }
        }
    }
}
