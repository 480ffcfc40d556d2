/*
 * Activates a paid license from an offline file. The file text is decrypted and parsed, then
 * checked for the three account values and for an entry matching this site's domain. Only after
 * all checks pass are the credentials and an encrypted license record written to settings. Any
 * exception along the way becomes a generic failure result.
 */
using System;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid {
    /// <summary>
    /// Imports an offline .lic file (decrypt, validate domain, persist credentials) for the Paid edition.
    /// </summary>
    public sealed class PaidOfflineLicenseService : IPaidOfflineLicenseService {
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;

        public PaidOfflineLicenseService(ISettingsRepository settings, IConfigCryptoService crypto, IPluginLogger logger) {
            _settings = settings;
            _crypto = crypto;
            _logger = logger;
        }

        /// <summary>
        /// Each failed check returns its own message, and nothing is stored unless every check
        /// passes. If several domain entries match, the first one in the file wins.
        /// </summary>
        public MOResult ActivateFromLicenseFile(string encryptedFileContent) {
            try {
                if (string.IsNullOrWhiteSpace(encryptedFileContent)) {
                    return MOResult.Fail("License file is empty.");
                }
                string decrypted = _crypto.Decrypt(encryptedFileContent.Trim(), "");
                if (string.IsNullOrWhiteSpace(decrypted)) {
                    return MOResult.Fail("Invalid license file.");
                }
                OfflineLicenseFileData data = OfflineLicenseFileParser.Parse(decrypted);
                if (data == null) {
                    return MOResult.Fail("Invalid license file format.");
                }
                if (string.IsNullOrWhiteSpace(data.AdminCustomerKey) || string.IsNullOrWhiteSpace(data.AdminApiKey) || string.IsNullOrWhiteSpace(data.CustomerToken)) {
                    return MOResult.Fail("License file is missing admin account details.");
                }
                string currentDomain = PluginUtils.GetBaseUrl();
                OfflineLicenseDomainEntry matchedDomain = null;
                foreach (OfflineLicenseDomainEntry entry in data.Domains) {
                    if (DomainsMatch(entry.DomainName, currentDomain)) {
                        matchedDomain = entry;
                        break;
                    }
                }
                if (matchedDomain == null) {
                    return MOResult.Fail("License file does not contain a valid license for this site.");
                }
                if (string.IsNullOrWhiteSpace(matchedDomain.LicenseKey)) {
                    return MOResult.Fail("License file does not contain a valid license key for this site.");
                }
                // Credentials are trimmed before saving, so stray whitespace from the file does
                // not reach the values that later signed API calls read.
                _settings.Set("admin_customer_key", data.AdminCustomerKey.Trim());
                _settings.Set("admin_api_key", data.AdminApiKey.Trim());
                _settings.Set("customer_token", data.CustomerToken.Trim());
                // The stored record bundles the trimmed license key, the normalized current domain
                // and both expiry strings, with a missing expiry stored as empty.
                _settings.Set("sml_lk", LicenseKeyHelper.EncryptPaid(_crypto, matchedDomain.LicenseKey.Trim(), PluginUtils.NormalizeDomain(PluginUtils.GetBaseUrl()), matchedDomain.LicenseExpiry ?? string.Empty, matchedDomain.SupportExpiry ?? string.Empty));
                _logger.LogInformation("Paid license activated from offline file.");
                return MOResult.Ok("Success");
            } catch (Exception ex) {
                _logger.LogError("Paid offline license activation failed.", ex);
                return MOResult.Fail("Unable to activate license from file.");
            }
        }

        /// <summary>
        /// Both sides pass through NormalizeDomain and must then be equal under ordinal comparison,
        /// so any difference NormalizeDomain does not remove counts as a mismatch.
        /// </summary>
        internal static bool DomainsMatch(string fileDomain, string currentDomain) {
            return string.Equals(PluginUtils.NormalizeDomain(fileDomain), PluginUtils.NormalizeDomain(currentDomain), StringComparison.Ordinal);
        }
    }
}
