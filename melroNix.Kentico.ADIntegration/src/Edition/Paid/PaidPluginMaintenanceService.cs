/*
 * Keeps a paid license's stored details current and sends expiry notification emails through the
 * remote API. FetchLicenseDetailsAsync reads the stored license key and admin customer key,
 * verifies the license code remotely, checks the customer license, and rewrites the stored key
 * with fresh expiry dates. ProcessLicenseNotificationEmailsAsync reads the expiry from that same
 * stored key and keeps persisted per-stage flags, so each notification goes out at most once until
 * the flags are reset. Because both methods share the encrypted license setting, a fetch changes
 * the expiry the next notification run sees.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>Paid-edition-only maintenance (license details and notification emails).</summary>
    public sealed class PaidPluginMaintenanceService : IPluginMaintenanceService
    {
        private readonly IPaidMelroNixApi _api;
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PaidPluginMaintenanceService(
            IPaidMelroNixApi api,
            ISettingsRepository settings,
            IPluginProfile profile,
            IConfigCryptoService crypto,
            IPluginLogger logger)
        {
            _api = api;
            _settings = settings;
            _profile = profile;
            _crypto = crypto;
            _logger = logger;
        }

        public async Task<MOResult> FetchLicenseDetailsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var licenseKey = _settings.Get("sml_lk");
                if (string.IsNullOrEmpty(licenseKey))
                {
                    return MOResult.Fail("No license is configured.");
                }

                var customerKey = _settings.Get("admin_customer_key");
                if (string.IsNullOrEmpty(customerKey))
                {
                    return MOResult.Fail("Admin customer key is not configured.");
                }

                var code = LicenseKeyHelper.GetLicenseCode(_crypto, licenseKey);
                var domain = CronUtils.ResolveLicenseDomain(_crypto, _settings, licenseKey);

                // Verification must report status SUCCESS before the customer check is attempted.
                // An empty response stops here, and a response that is not valid JSON throws
                // during deserialization and ends in the generic failure in the catch block.
                var verifyResponse = await _api.VerifyLicenseCodeAsync(code, domain, true, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(verifyResponse))
                {
                    return MOResult.Fail("Unable to verify license. Please check your internet connection and try again.");
                }

                var verifyContent = _serializer.Deserialize<Dictionary<string, object>>(verifyResponse);
                // The status comparison is exact and case-sensitive, so "success" or a missing
                // status key both count as failure.
                if (verifyContent == null || !verifyContent.TryGetValue("status", out var verifyStatus)
                    || verifyStatus?.ToString() != "SUCCESS")
                {
                    return MOResult.Fail("License verification failed.");
                }

                var checkResponse = await _api.CheckCustomerLicenseAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(checkResponse))
                {
                    return MOResult.Fail("Unable to fetch license details. Please try again.");
                }

                var checkContent = _serializer.Deserialize<Dictionary<string, object>>(checkResponse);
                if (checkContent == null || !checkContent.TryGetValue("status", out var statusObj)
                    || statusObj?.ToString() != "SUCCESS")
                {
                    return MOResult.Fail("Unable to fetch license details.");
                }

                // Values from the verify response win over the check response: for example, verify
                // licenseExpiry "A" and check licenseExpiry "B" give "A". A support expiry missing
                // from both responses falls back to the license expiry just read.
                var licenseExpiry = ReadField(checkContent, verifyContent, "licenseExpiry", "");
                var supportExpiry = ReadField(checkContent, verifyContent, "supportExpiry", licenseExpiry);
                // The key is re-encrypted with the code decoded from the old key and the
                // normalized resolved domain, and it replaces the stored value only after both
                // remote calls succeed.
                _settings.Set("sml_lk", LicenseKeyHelper.EncryptPaid(_crypto, code, PluginUtils.NormalizeDomain(domain), licenseExpiry, supportExpiry));

                _logger.LogInformation("License details fetched successfully.");
                return MOResult.Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError("Fetch license details failed.", ex);
                return MOResult.Fail("Unable to fetch license details. Please try again.");
            }
        }

        public async Task ProcessLicenseNotificationEmailsAsync(CancellationToken cancellationToken = default)
        {
            // Unlike the fetch method, this one has no catch block, so exceptions from settings,
            // decryption or the API reach the caller. It returns silently when no license is
            // stored or its expiry text cannot be parsed.
            var licenseKey = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(licenseKey))
            {
                return;
            }

            var expiryText = LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, licenseKey);
            if (!PluginUtils.TryParseLicenseExpiryDate(expiryText, out var expiry))
            {
                return;
            }

            var today = DateTime.UtcNow.Date;
            // State is loaded before the reset check, but when the reset condition holds, the
            // flags are cleared and the run ends without sending anything.
            var state = CronUtils.LoadLicenseNotificationEmailState(_crypto, _settings);
            if (CronUtils.ShouldResetLicenseNotificationFlags(expiry, today))
            {
                CronUtils.ResetLicenseNotificationEmailState(_crypto, _settings);
                return;
            }

            var pluginName = _profile?.PluginName ?? "melroNix Kentico AD Integration - Trial";
            var changed = false;

            // At most one email is sent per run, tried in order from expired to grace period to
            // expiring soon. Because each condition includes its own flag, a stage that was
            // already sent lets the next condition be tested.
            if (CronUtils.IsLicenseExpired(expiry, today) && !state.ExpiredSent)
            {
                if (await SendLicenseNotificationEmailAsync(
                        PluginConstants.ExpiredEmailSubject(pluginName),
                        PluginConstants.ExpiredEmailBody(pluginName),
                        cancellationToken).ConfigureAwait(false))
                {
                    state.ExpiredSent = true;
                    changed = true;
                }
            }
            else if (CronUtils.IsLicenseGracePeriod(expiry, today) && !state.GraceSent)
            {
                if (await SendLicenseNotificationEmailAsync(
                        PluginConstants.GracePeriodEmailSubject(pluginName),
                        PluginConstants.GracePeriodEmailBody(pluginName),
                        cancellationToken).ConfigureAwait(false))
                {
                    state.GraceSent = true;
                    changed = true;
                }
            }
            else if (CronUtils.IsLicenseExpiringSoon(expiry, today) && !state.ExpiringSoonSent)
            {
                if (await SendLicenseNotificationEmailAsync(
                        PluginConstants.ExpiringSoonEmailSubject(pluginName),
                        PluginConstants.ExpiringSoonEmailBody(pluginName),
                        cancellationToken).ConfigureAwait(false))
                {
                    state.ExpiringSoonSent = true;
                    changed = true;
                }
            }

            // State is saved only when a send succeeded, so a failed send leaves its flag clear
            // and is retried on the next run.
            if (changed)
            {
                CronUtils.SaveLicenseNotificationEmailState(_crypto, _settings, state);
            }
        }

        /// <summary>
        /// Wraps the body in the admin email HTML template and sends it; a false result from the
        /// API is logged as a warning and passed back, so the caller leaves that stage unmarked.
        /// </summary>
        private async Task<bool> SendLicenseNotificationEmailAsync(string subject, string bodyContent, CancellationToken cancellationToken)
        {
            var pluginName = _profile?.PluginName ?? "melroNix Kentico AD Integration - Trial";
            var html = CronUtils.BuildAdminEmailHtml(pluginName, bodyContent);
            var sent = await _api.SendAdminEmailAsync(subject, html, cancellationToken).ConfigureAwait(false);
            if (!sent)
            {
                _logger.LogWarning("Failed to send license notification email.");
            }

            return sent;
        }

        /// <summary>
        /// Looks the field up first in the verify response and then in the check response, skipping
        /// missing or null values; a null fallback becomes an empty string.
        /// </summary>
        private static string ReadField(
            Dictionary<string, object> checkContent,
            Dictionary<string, object> verifyContent,
            string fieldName,
            string fallback = "")
        {
            if (verifyContent != null && verifyContent.TryGetValue(fieldName, out var verifyValue) && verifyValue != null)
            {
                return verifyValue.ToString();
            }

            if (checkContent != null && checkContent.TryGetValue(fieldName, out var value) && value != null)
            {
                return value.ToString();
            }

            return fallback ?? string.Empty;
        }
    }
}
