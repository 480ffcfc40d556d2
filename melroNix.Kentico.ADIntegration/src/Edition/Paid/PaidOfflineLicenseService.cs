/*
 * Activates a paid license from an encrypted offline file. It decrypts and parses the content,
 * checks that the admin account details are present, and finds the entry whose domain matches this
 * site. Only then does it write the admin keys, the customer token and an encrypted license key to
 * settings. Each failed check returns its own failure message and leaves settings unchanged, and
 * any exception is logged and reported as a generic failure.
 */
using System;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>Paid-only offline license file activation (<see cref="IPaidOfflineLicenseService"/>).</summary>
    public sealed class PaidOfflineLicenseService : IPaidOfflineLicenseService
    {
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;

        public PaidOfflineLicenseService(ISettingsRepository settings, IConfigCryptoService crypto, IPluginLogger logger)
        {
            _settings = settings;
            _crypto = crypto;
            _logger = logger;
        }

        public MOResult ActivateFromLicenseFile(string encryptedFileContent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(encryptedFileContent))
                {
                    return MOResult.Fail("License file is empty.");
                }

                var decrypted = _crypto.Decrypt(encryptedFileContent.Trim(), "");
                if (string.IsNullOrWhiteSpace(decrypted))
                {
                    return MOResult.Fail("Invalid license file.");
                }

                var data = OfflineLicenseFileParser.Parse(decrypted);
                if (data == null)
                {
                    return MOResult.Fail("Invalid license file format.");
                }

                if (string.IsNullOrWhiteSpace(data.AdminCustomerKey)
                    || string.IsNullOrWhiteSpace(data.AdminApiKey)
                    || string.IsNullOrWhiteSpace(data.CustomerToken))
                {
                    return MOResult.Fail("License file is missing admin account details.");
                }

                var currentDomain = PluginUtils.GetBaseUrl();
                OfflineLicenseDomainEntry match = null;
                // Stops at the first entry whose normalized domain equals the site's, so if a file
                // lists the same domain twice, only the first entry's key and expiry dates are
                // used.
                foreach (var entry in data.Domains)
                {
                    if (DomainsMatch(entry.DomainName, currentDomain))
                    {
                        match = entry;
                        break;
                    }
                }

                if (match == null)
                {
                    return MOResult.Fail("License file does not contain a valid license for this site.");
                }

                // A matching domain is not enough: its entry must also carry a non-blank key, or
                // activation fails with a message distinct from the one for a missing domain.
                if (string.IsNullOrWhiteSpace(match.LicenseKey))
                {
                    return MOResult.Fail("License file does not contain a valid license key for this site.");
                }

                _settings.Set("admin_customer_key", data.AdminCustomerKey.Trim());
                _settings.Set("admin_api_key", data.AdminApiKey.Trim());
                _settings.Set("customer_token", data.CustomerToken.Trim());
                // The stored key is encrypted together with the normalized site domain and both
                // expiry dates; missing dates are stored as empty strings rather than null.
                _settings.Set("sml_lk", LicenseKeyHelper.EncryptPaid(_crypto, match.LicenseKey.Trim(), PluginUtils.NormalizeDomain(PluginUtils.GetBaseUrl()), match.LicenseExpiry ?? string.Empty, match.SupportExpiry ?? string.Empty));

                _logger.LogInformation("Paid license activated from offline file.");
                return MOResult.Ok();
            }
            catch (System.Exception ex)
            {
                _logger.LogError("Paid offline license activation failed.", ex);
                return MOResult.Fail("Unable to activate license from file.");
            }
        }

        /// <summary>
        /// Both sides are normalized the same way and then compared ordinally, so the result
        /// depends on what NormalizeDomain folds together; after normalizing, any remaining
        /// difference in case or characters counts as a mismatch.
        /// </summary>
        internal static bool DomainsMatch(string fileDomain, string currentDomain)
        {
            return string.Equals(
                PluginUtils.NormalizeDomain(fileDomain),
                PluginUtils.NormalizeDomain(currentDomain),
                StringComparison.Ordinal);
        }
    }
}
