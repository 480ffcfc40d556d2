/*
 * Activates a paid licence key online with two server calls: a customer-level check that the
 * account is upgraded, then verification of the key against this site's base URL. Both replies are
 * JSON bodies read into dictionaries. Only when both report status "SUCCESS" are the expiry dates
 * read from them. The key, the normalised domain and those dates are then stored encrypted under
 * the "sml_lk" setting. Every failure, including a thrown exception, comes back as a failed
 * MOResult with a message for the user.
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
    /// <summary>Paid online license activation.</summary>
    public sealed class PaidOnlineLicenseChannel : ILicenseActivationChannel
    {
        private readonly IPaidMelroNixApi _api;
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// One serializer instance parses both replies of an activation.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PaidOnlineLicenseChannel(
            IPaidMelroNixApi api,
            ISettingsRepository settings,
            IConfigCryptoService crypto,
            IPluginLogger logger)
        {
            _api = api;
            _settings = settings;
            _crypto = crypto;
            _logger = logger;
        }

        public async Task<MOResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    return MOResult.Fail("License key is required.");
                }

                // The raw base URL goes to the verify call, while the stored payload gets the
                // normalised form of the same value.
                var domain = PluginUtils.GetBaseUrl();
                // The customer check runs first, so a key is never sent for verification from an
                // account whose check does not report "SUCCESS".
                var checkContent = await _api.CheckCustomerLicenseAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(checkContent))
                {
                    return MOResult.Fail("Unable to verify customer license. Please try again.");
                }

                var checkData = _serializer.Deserialize<Dictionary<string, object>>(checkContent);
                // A missing status key, a null value or any text other than exactly "SUCCESS" (the
                // comparison is case-sensitive) all give the "not upgraded" message.
                if (checkData == null || !checkData.TryGetValue("status", out var checkStatus) || checkStatus?.ToString() != "SUCCESS")
                {
                    return MOResult.Fail("You have not upgraded yet. Please contact support.");
                }

                var verifyContent = await _api.VerifyLicenseCodeAsync(licenseKey, domain, false, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrEmpty(verifyContent))
                {
                    return MOResult.Fail("Unable to verify license key. Please try again.");
                }

                var verifyData = _serializer.Deserialize<Dictionary<string, object>>(verifyContent);
                // A body that parses but has no status is treated like an empty reply, not as an
                // invalid key.
                if (verifyData == null || !verifyData.TryGetValue("status", out var verifyStatus))
                {
                    return MOResult.Fail("Unable to verify license key. Please try again.");
                }

                if (verifyStatus?.ToString() == "SUCCESS")
                {
                    // Each date is read from the verify reply first, then from the check reply.
                    // Example: neither reply carries supportExpiry and verify has licenseExpiry
                    // "X", so both stored dates are "X".
                    var licenseExpiry = ReadField(checkData, verifyData, "licenseExpiry");
                    var supportExpiry = ReadField(checkData, verifyData, "supportExpiry", licenseExpiry);
                    var payload = LicenseKeyHelper.EncryptPaid(
                        _crypto,
                        licenseKey,
                        PluginUtils.NormalizeDomain(domain),
                        licenseExpiry,
                        supportExpiry);
                    // This is the only write in the method, so no failure path stores anything; a
                    // successful run replaces any earlier payload.
                    _settings.Set("sml_lk", payload);
                    _logger.LogInformation("Paid license activated online.");
                    return MOResult.Ok("Success");
                }

                // Only the exact message "Code has Expired" maps to the already-used text. Any
                // other non-success status, with or without a message, ends as "Invalid license
                // key."
                if (verifyData.TryGetValue("message", out var message)
                    && message?.ToString() == "Code has Expired")
                {
                    return MOResult.Fail("License key has already been used. Please enter an unused key.");
                }

                return MOResult.Fail("Invalid license key.");
            }
            catch (Exception exception)
            {
                // Network errors and malformed JSON thrown by Deserialize land here; the detail
                // goes only to the log and the caller gets a generic message.
                _logger.LogError("Paid online license activation failed.", exception);
                return MOResult.Fail("Unable to activate license.");
            }
        }

        /// <summary>
        /// Returns the field as text from the verify reply, else from the check reply, else the
        /// fallback. A key that is present but holds null is skipped as if absent. A null fallback
        /// becomes an empty string, so the result is never null.
        /// </summary>
        private static string ReadField(
            Dictionary<string, object> checkContent,
            Dictionary<string, object> verifyContent,
            string fieldName,
            string fallback = "")
        {
            if (verifyContent.TryGetValue(fieldName, out var value) && value != null)
            {
                return value.ToString();
            }

            if (checkContent.TryGetValue(fieldName, out var checkValue) && checkValue != null)
            {
                return checkValue.ToString();
            }

            return fallback ?? string.Empty;
        }
    }
}
