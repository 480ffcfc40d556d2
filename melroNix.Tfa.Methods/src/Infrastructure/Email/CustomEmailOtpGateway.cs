/*
 * Handles email OTP entirely on this side. SendAsync checks the SMTP settings and the address and
 * gets a code from IOtpGenerator. It saves the code in IOtpStore under the email address, with an
 * expiry of now plus the validity minutes, then fills the branded HTML template and mails it
 * through ISmtpEmailSender. VerifyAsync looks the code up in the same store, keyed by
 * TransactionId when one is given and otherwise by email.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Infrastructure.Email
{
    /// <summary>
    /// Fully-local Email OTP gateway: generates the OTP, persists it with its expiry through IOtpStore,
    /// and delivers it via SMTP. No outbound HTTP traffic is made, so this gateway intentionally bypasses
    /// the HTTP client and its AllowedHosts enforcement.
    /// </summary>
    public sealed class CustomEmailOtpGateway : IEmailOtpGateway
    {
        private readonly IOtpGenerator _otpGenerator;
        private readonly IOtpStore _otpStore;
        private readonly ISmtpEmailSender _smtpEmailSender;
        private readonly ITfaLogger _logger;

        public CustomEmailOtpGateway(
            IOtpGenerator otpGenerator,
            IOtpStore otpStore,
            ISmtpEmailSender smtpEmailSender,
            ITfaLogger logger)
        {
            _otpGenerator = otpGenerator;
            _otpStore = otpStore;
            _smtpEmailSender = smtpEmailSender;
            _logger = logger;
        }

        public async Task<TfaOperationResult> SendAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            if (!settings.Email.Smtp.IsConfigured)
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "SMTP gateway is not configured.");
            }

            if (string.IsNullOrWhiteSpace(context.Email))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Email address is required.");
            }

            try
            {
                // Both settings pass through TfaMath.Clamp, with bounds of 4 to 8 for length and 1
                // to 60 minutes for validity. The same validity value feeds the generator's expiry
                // text and the stored expiry.
                var otpLength = TfaMath.Clamp(settings.Email.OtpLength, 4, 8);
                var otpValidityMinutes = TfaMath.Clamp(settings.Email.OtpValidityMinutes, 1, 60);

                var otp = _otpGenerator.Generate(otpLength, otpValidityMinutes, out var expiryText);
                // The stored expiry is computed here from the current UTC time, separately from
                // the expiry text the generator returned for the email.
                var expiresAt = DateTime.UtcNow.AddMinutes(otpValidityMinutes);

                // The code is stored before the email goes out. If sending then throws, the stored
                // entry is not removed here, and the caller sees only the generic failure.
                await _otpStore.StoreAsync(context.Email, otp, expiresAt, cancellationToken).ConfigureAwait(false);

                var htmlBody = BuildEmailBody(settings.Email.Branding, context, otp, expiryText);

                await _smtpEmailSender.SendAsync(
                        toAddress: context.Email,
                        subject: settings.Email.Branding.Subject,
                        htmlBody: htmlBody,
                        settings: settings.Email.Smtp,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // No transaction id is returned, so a later VerifyAsync falls back to the email
                // address, which is the key StoreAsync used above.
                return TfaOperationResult.Ok(message: null, transactionId: null, username: context.Email);
            }
            catch (Exception ex)
            {
                // Any exception from generation, storage, templating or SMTP is logged and turned
                // into one generic Failed result, so the caller never sees the underlying error
                // text.
                _logger.LogError("Custom email OTP send failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send email OTP.");
            }
        }

        public Task<TfaOperationResult> VerifyAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            // Verification does not check whether SMTP is configured; it needs only a key. A
            // non-blank TransactionId takes precedence over the email.
            if (string.IsNullOrWhiteSpace(context.TransactionId) && string.IsNullOrWhiteSpace(context.Email))
            {
                return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "Email correlation key is required."));
            }

            var key = !string.IsNullOrWhiteSpace(context.TransactionId) ? context.TransactionId : context.Email;
            return VerifyInternalAsync(key, context.Code, cancellationToken);
        }

        private async Task<TfaOperationResult> VerifyInternalAsync(string key, string code, CancellationToken cancellationToken)
        {
            // The answer of IOtpStore.ValidateAndConsumeAsync is final. False maps to InvalidCode
            // without telling reasons apart.
            var isValid = await _otpStore.ValidateAndConsumeAsync(key, code, cancellationToken).ConfigureAwait(false);

            return isValid
                ? TfaOperationResult.Ok()
                : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
        }

        private static string BuildEmailBody(EmailBrandingSettings branding, TfaContext context, string otp, string expiryText)
        {
            // Fallbacks: {{USERNAME}} takes Username, else Email. {{DISPLAYNAME}} takes
            // DisplayName, else that identifier.
            var displayIdentifier = !string.IsNullOrWhiteSpace(context.Username) ? context.Username : context.Email;
            var displayName = !string.IsNullOrWhiteSpace(context.DisplayName) ? context.DisplayName : displayIdentifier;

            // User fields are HTML-encoded, but the OTP and expiry text go in as produced.
            // Newlines become <br> after substitution, so line breaks inside inserted values turn
            // into breaks too. Placeholders that do not appear in the template are simply skipped.
            var body = branding.BodyTemplate
                .Replace("{{OTP}}", otp)
                .Replace("{{OTP_EXPIRY}}", expiryText)
                .Replace("{{USERNAME}}", WebUtility.HtmlEncode(displayIdentifier))
                .Replace("{{EMAIL}}", WebUtility.HtmlEncode(context.Email))
                .Replace("{{FIRSTNAME}}", WebUtility.HtmlEncode(context.FirstName))
                .Replace("{{LASTNAME}}", WebUtility.HtmlEncode(context.LastName))
                .Replace("{{DISPLAYNAME}}", WebUtility.HtmlEncode(displayName))
                .Replace("\n", "<br>");

            var logoHtml = string.IsNullOrWhiteSpace(branding.LogoUrl)
                ? string.Empty
                : $"<div style='text-align:center;padding:20px;'><img src='{branding.LogoUrl}' alt='Logo' style='max-width:70px;height:auto;' /></div>";

            // Layout: a grey page wrapper, then a white card at most 600px wide, then the optional
            // logo row, then the padded body.
            var builder = new StringBuilder();
            builder.Append("<div style='background-color:#f5f5f5;padding:20px;font-family:Arial,sans-serif;'>");
            builder.Append("<div style='background-color:white;max-width:600px;margin:0 auto;border-radius:8px;'>");
            builder.Append(logoHtml);
            builder.Append("<div style='padding:30px 20px;color:#333;line-height:1.6;'>").Append(body).Append("</div>");
            builder.Append("</div></div>");
            return builder.ToString();
        }
    }
}
