/*
 * Keeps the stored paid license current and warns the admin as it nears or passes expiry.
 * FetchLicenseDetailsAsync verifies the stored code, fetches the customer license, merges expiry
 * fields from both replies and rewrites the sml_lk record. ProcessLicenseNotificationEmailsAsync
 * reads the expiry from that record and sends at most one notification email per run. Sent-email
 * flags are loaded and saved through CronUtils, so each kind of email goes out once until the
 * flags are reset. Both tasks rely on the settings that the API client and offline activation
 * write.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid {
    /// <summary>
    /// Refreshes Paid license metadata from the cloud and sends license expiry notification emails.
    /// </summary>
    public sealed class PaidPluginMaintenanceService : IPluginMaintenanceService {
        private readonly IPaidMelroNixApi _api;
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PaidPluginMaintenanceService(IPaidMelroNixApi api, ISettingsRepository settings, IPluginProfile profile, IConfigCryptoService crypto, IPluginLogger logger) {
            _api = api;
            _settings = settings;
            _profile = profile;
            _crypto = crypto;
            _logger = logger;
        }

        /// <summary>
        /// Verifies the stored code through the active-check endpoint, then fetches the customer
        /// license. Both replies must carry status "SUCCESS" (exact and case-sensitive) before
        /// sml_lk is rewritten with the fresh expiries. Each failure point returns its own message,
        /// and exceptions return a generic one.
        /// </summary>
        public async Task<MOResult> FetchLicenseDetailsAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string storedLicense = _settings.Get("sml_lk");
                if (string.IsNullOrEmpty(storedLicense)) {
                    return MOResult.Fail("No license is configured.");
                }
                if (string.IsNullOrEmpty(_settings.Get("admin_customer_key"))) {
                    return MOResult.Fail("Admin customer key is not configured.");
                }
                string licenseCode = LicenseKeyHelper.GetLicenseCode(_crypto, storedLicense);
                string domain = CronUtils.ResolveLicenseDomain(_crypto, _settings, storedLicense);
                // Passing true selects the check endpoint rather than verify.
                string verifyBody = await _api.VerifyLicenseCodeAsync(licenseCode, domain, true, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(verifyBody)) {
                    return MOResult.Fail("Unable to verify license. Please check your internet connection and try again.");
                }
                Dictionary<string, object> verifyContent = _serializer.Deserialize<Dictionary<string, object>>(verifyBody);
                object statusObj;
                if (verifyContent == null || !verifyContent.TryGetValue("status", out statusObj) || statusObj?.ToString() != "SUCCESS") {
                    return MOResult.Fail("License verification failed.");
                }
                string licenseBody = await _api.CheckCustomerLicenseAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(licenseBody)) {
                    return MOResult.Fail("Unable to fetch license details. Please try again.");
                }
                Dictionary<string, object> checkContent = _serializer.Deserialize<Dictionary<string, object>>(licenseBody);
                if (checkContent == null || !checkContent.TryGetValue("status", out statusObj) || statusObj?.ToString() != "SUCCESS") {
                    return MOResult.Fail("Unable to fetch license details.");
                }
                // Values from the verify reply take precedence over the license reply. If neither
                // reply has supportExpiry, it takes the licenseExpiry value. If licenseExpiry is
                // also missing from both, both end up empty.
                string licenseExpiry = ReadField(checkContent, verifyContent, "licenseExpiry");
                string supportExpiry = ReadField(checkContent, verifyContent, "supportExpiry", licenseExpiry);
                _settings.Set("sml_lk", LicenseKeyHelper.EncryptPaid(_crypto, licenseCode, PluginUtils.NormalizeDomain(domain), licenseExpiry, supportExpiry));
                _logger.LogInformation("License details fetched successfully.");
                return MOResult.Ok("Success");
            } catch (Exception ex) {
                _logger.LogError("Fetch license details failed.", ex);
                return MOResult.Fail("Unable to fetch license details. Please try again.");
            }
        }

        /// <summary>
        /// Sends at most one license notification per run, chosen in the order expired, grace
        /// period, expiring soon, and only if that kind's flag is not yet set. Returns without
        /// doing anything when no license is stored or its expiry cannot be parsed.
        /// </summary>
        public async Task ProcessLicenseNotificationEmailsAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            string stored = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(stored)) {
                return;
            }
            DateTime expiry;
            if (!PluginUtils.TryParseLicenseExpiryDate(LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, stored), out expiry)) {
                return;
            }
            DateTime today = DateTime.UtcNow.Date;
            LicenseNotificationEmailState emailState = CronUtils.LoadLicenseNotificationEmailState(_crypto, _settings);
            // When CronUtils says the flags should reset for this expiry, they are cleared and the
            // run ends without sending.
            if (CronUtils.ShouldResetLicenseNotificationFlags(expiry, today)) {
                CronUtils.ResetLicenseNotificationEmailState(_crypto, _settings);
                return;
            }
            string pluginName = _profile?.PluginName ?? "melroNix Kentico MFA";
            bool changed = false;
            // Because of the else-if chain, an expired license never also gets the grace or
            // expiring-soon email in the same run. A failed send leaves its flag false, so the
            // next run tries again.
            if (CronUtils.IsLicenseExpired(expiry, today) && !emailState.ExpiredSent) {
                if (await SendLicenseNotificationEmailAsync(PluginConstants.ExpiredEmailSubject(pluginName), PluginConstants.ExpiredEmailBody(pluginName), cancellationToken).ConfigureAwait(false)) {
                    emailState.ExpiredSent = true;
                    changed = true;
                }
            } else if (CronUtils.IsLicenseGracePeriod(expiry, today) && !emailState.GraceSent) {
                if (await SendLicenseNotificationEmailAsync(PluginConstants.GracePeriodEmailSubject(pluginName), PluginConstants.GracePeriodEmailBody(pluginName), cancellationToken).ConfigureAwait(false)) {
                    emailState.GraceSent = true;
                    changed = true;
                }
            } else if (CronUtils.IsLicenseExpiringSoon(expiry, today) && !emailState.ExpiringSoonSent) {
                if (await SendLicenseNotificationEmailAsync(PluginConstants.ExpiringSoonEmailSubject(pluginName), PluginConstants.ExpiringSoonEmailBody(pluginName), cancellationToken).ConfigureAwait(false)) {
                    emailState.ExpiringSoonSent = true;
                    changed = true;
                }
            }
            // State is saved only when a flag changed, so runs that send nothing do not write.
            if (changed) {
                CronUtils.SaveLicenseNotificationEmailState(_crypto, _settings, emailState);
            }
        }

        /// <summary>
        /// Wraps the body in admin HTML and sends it through the API. False covers both missing
        /// settings and a failed request, and is logged as a warning.
        /// </summary>
        private async Task<bool> SendLicenseNotificationEmailAsync(string subject, string bodyContent, CancellationToken cancellationToken) {
            string html = CronUtils.BuildAdminEmailHtml(_profile?.PluginName ?? "melroNix Kentico MFA", bodyContent);
            bool sent = await _api.SendAdminEmailAsync(subject, html, cancellationToken).ConfigureAwait(false);
            if (!sent) {
                _logger.LogWarning("Failed to send license notification email.");
            }
            return sent;
        }

        /// <summary>
        /// Returns the first non-null value for fieldName as text, checking verifyContent before
        /// checkContent. If neither has one, it returns the fallback, or empty when the fallback is
        /// null.
        /// </summary>
        private static string ReadField(Dictionary<string, object> checkContent, Dictionary<string, object> verifyContent, string fieldName, string fallback = "") {
            object value;
            if (verifyContent != null && verifyContent.TryGetValue(fieldName, out value) && value != null) {
                return value.ToString();
            }
            if (checkContent != null && checkContent.TryGetValue(fieldName, out value) && value != null) {
                return value.ToString();
            }
            return fallback ?? string.Empty;
        }
    }
}
