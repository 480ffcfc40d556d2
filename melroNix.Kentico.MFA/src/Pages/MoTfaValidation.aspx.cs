/*
 * End-user challenge page. Each request rebuilds the pending-user context. On the first load it
 * picks one panel from the user's stored method: not configured, destination mismatch, OTP or
 * authenticator. For OTP methods it sends a code automatically on the first load and on resend,
 * keeping the transaction id in a hidden field. Verify checks the code against the stored method,
 * with the transaction id for OTP or as TOTP otherwise, and redirects when the service returns a
 * URL.
 */
using System;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Entities;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    public class MoTfaValidation : MoEndUserTfaPageBase
    {
        private EndUserTfaContext _ctx;

        protected System.Web.UI.WebControls.HiddenField hidMethodKey;
        protected System.Web.UI.WebControls.HiddenField hidOtpTxnId;
        protected System.Web.UI.WebControls.Literal litMethodHint;
        protected System.Web.UI.WebControls.Panel pnlNotConfigured;
        protected System.Web.UI.WebControls.Panel pnlDestinationMismatch;
        protected System.Web.UI.WebControls.Literal litMismatchMessage;
        protected System.Web.UI.WebControls.Panel pnlAuthenticator;
        protected System.Web.UI.WebControls.TextBox txtAuthenticatorCode;
        protected System.Web.UI.WebControls.Panel pnlOtp;
        protected System.Web.UI.WebControls.Literal litOtpDestination;
        protected System.Web.UI.WebControls.TextBox txtOtpCode;

        protected async void Page_Load(object sender, EventArgs e)
        {
            // _ctx is a plain field that is not kept between requests, so every entry point
            // rebuilds it first.
            _ctx = LoadEndUserContext();
            if (!IsPostBack)
            {
                BindChallengeUi();
                // Auto-send reads hidMethodKey, which BindChallengeUi has just set, so the order
                // of these two calls matters.
                await TryAutoSendOtpAsync().ConfigureAwait(true);
            }
        }

        protected async void ResendOtp_Click(object sender, EventArgs e)
        {
            _ctx = LoadEndUserContext();
            // On resend the method key comes from the hidden field posted back, and the mismatch
            // check runs again inside TryAutoSendOtpAsync.
            await TryAutoSendOtpAsync().ConfigureAwait(true);
        }

        protected async void Verify_Click(object sender, EventArgs e)
        {
            _ctx = LoadEndUserContext();
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // The method key is the user's stored method, as BindChallengeUi shows it, not the
            // posted hidden field.
            var user = _ctx.ExistingUser;
            // A missing or unconfigured user gives an empty key, which falls through to the TOTP
            // branch.
            var methodKey = user != null && user.IsTfaConfigured ? user.MethodsConfigured : string.Empty;
            TfaValidationResult result;
            if (string.Equals(methodKey, PluginConstants.OtpOverEmailKey) || string.Equals(methodKey, PluginConstants.OtpOverSmsKey))
            {
                result = await tfaService.ValidateOtpAsync(new TfaValidateOtpRequest
                {
                    Flow = TfaValidationFlow.EndUserValidation,
                    MethodKey = methodKey,
                    Email = _ctx.Email,
                    Phone = _ctx.Phone,
                    Code = txtOtpCode.Text?.Trim(),
                    TransactionId = hidOtpTxnId.Value?.Trim()
                }).ConfigureAwait(true);
            }
            else
            {
                // Any key that is not one of the two OTP keys, including an empty one, is
                // validated as TOTP.
                result = await tfaService.ValidateTotpAsync(new TfaValidateRequest
                {
                    Flow = TfaValidationFlow.EndUserValidation,
                    MethodKey = methodKey,
                    Code = txtAuthenticatorCode.Text?.Trim()
                }).ConfigureAwait(true);
            }

            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Verification failed.");
                return;
            }

            // Success with a URL redirects the user; without one, only a message is shown.
            if (!string.IsNullOrWhiteSpace(result.RedirectUrl))
            {
                MoRedirect.To(Response, result.RedirectUrl);
                return;
            }

            NotifySuccess(result.Message ?? "Verified.");
        }

        private void BindChallengeUi()
        {
            MOTFAUser user = _ctx.ExistingUser;
            // In this case only the not-configured panel shows, and hidMethodKey is not set, so
            // the auto-send that follows does nothing.
            if (user == null || !user.IsTfaConfigured || string.IsNullOrWhiteSpace(user.MethodsConfigured))
            {
                pnlNotConfigured.Visible = true;
                pnlAuthenticator.Visible = false;
                pnlOtp.Visible = false;
                pnlDestinationMismatch.Visible = false;
                return;
            }

            var method = user.MethodsConfigured;
            hidMethodKey.Value = method;
            // The method key is HTML-encoded before it goes into literal markup.
            litMethodHint.Text = "<p class=\"mo-text-muted\">" + Server.HtmlEncode(user.MethodsConfigured) + "</p>";

            if (string.Equals(method, PluginConstants.OtpOverEmailKey) || string.Equals(method, PluginConstants.OtpOverSmsKey))
            {
                // A mismatch replaces the OTP panel with a message, and the auto-send check skips
                // sending for the same reason.
                if (HasDestinationMismatch(_ctx, method))
                {
                    pnlDestinationMismatch.Visible = true;
                    pnlOtp.Visible = false;
                    pnlAuthenticator.Visible = false;
                    pnlNotConfigured.Visible = false;
                    litMismatchMessage.Text = string.Equals(method, PluginConstants.OtpOverEmailKey)
                        ? "Session email does not match the account on file. Contact your administrator."
                        : "Session phone number does not match the account on file. Contact your administrator.";
                    return;
                }

                pnlOtp.Visible = true;
                pnlAuthenticator.Visible = false;
                pnlDestinationMismatch.Visible = false;
                pnlNotConfigured.Visible = false;
                var masked = string.Equals(method, PluginConstants.OtpOverEmailKey)
                    ? MaskEmail(_ctx.Email)
                    : MaskPhone(_ctx.Phone);
                litOtpDestination.Text = "<p class=\"mo-text-muted\">Code sent to " + Server.HtmlEncode(masked) + "</p>";
                return;
            }

            pnlAuthenticator.Visible = true;
            pnlOtp.Visible = false;
            pnlDestinationMismatch.Visible = false;
            pnlNotConfigured.Visible = false;
        }

        /// <summary>
        /// Returns without any message for a non-OTP method, a mismatch or a missing service; a
        /// null result also shows nothing.
        /// </summary>
        private async Task TryAutoSendOtpAsync()
        {
            var method = hidMethodKey.Value;
            if (!string.Equals(method, PluginConstants.OtpOverEmailKey) && !string.Equals(method, PluginConstants.OtpOverSmsKey))
            {
                return;
            }

            if (HasDestinationMismatch(_ctx, method))
            {
                return;
            }

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                return;
            }

            var result = await tfaService.SendOtpAsync(new TfaSendOtpRequest
            {
                Flow = TfaValidationFlow.EndUserValidation,
                MethodKey = method,
                Email = _ctx.Email,
                Phone = _ctx.Phone
            }).ConfigureAwait(true);

            if (result != null && result.Success)
            {
                hidOtpTxnId.Value = result.TransactionId ?? string.Empty;
                NotifySuccess(result.Message ?? "OTP sent.");
            }
            else if (result != null && !result.Success)
            {
                NotifyError(result.Message ?? "Failed to send OTP.");
            }
        }

        private static string MaskEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                return email ?? string.Empty;
            }

            var parts = email.Split('@');
            var name = parts[0];
            if (name.Length <= 2)
            {
                return "***@" + parts[1];
            }

            return name.Substring(0, 2) + "***@" + parts[1];
        }

        /// <summary>
        /// Keeps the last four characters, so "5550100" (length 7) becomes "***0100". Input shorter
        /// than four characters is returned unmasked.
        /// </summary>
        private static string MaskPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone) || phone.Length < 4)
            {
                return phone ?? string.Empty;
            }

            return new string('*', phone.Length - 4) + phone.Substring(phone.Length - 4);
        }
    }
}
