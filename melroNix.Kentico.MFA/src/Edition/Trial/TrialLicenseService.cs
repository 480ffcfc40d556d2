/*
 * Creates, stores and checks the trial license kept in the sml_lk setting.
 * PrepareRegistrationLicense reuses a stored expiry or starts a new 14-day one, and returns it
 * encrypted for the registration request. ActivateWithKey later decrypts the key the user enters.
 * It accepts the key only if it matches that stored expiry, or if nothing is stored yet. The
 * stored value is written through LicenseKeyHelper: in pending form before activation and in trial
 * form after it.
 */
using System;
using System.Globalization;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;

namespace melroNix.Kentico.MFA.Edition.Trial
{
    /// <summary>
    /// Trial license key handling.
    /// </summary>
    public sealed class TrialLicenseService : ITrialLicenseService
    {
        private readonly ISettingsRepository _settings;
        private readonly ITrialRegistrationApi _registrationApi;
        private readonly IConfigCryptoService _crypto;

        public TrialLicenseService(
            ISettingsRepository settings,
            ITrialRegistrationApi registrationApi,
            IConfigCryptoService crypto)
        {
            _settings = settings;
            _registrationApi = registrationApi;
            _crypto = crypto;
        }

        /// <inheritdoc />
        public string PrepareRegistrationLicense()
        {
            var expiry = GetOrCreatePlainExpiry();
            return _crypto.Encrypt(expiry);
        }

        /// <inheritdoc />
        public MOResult ActivateWithKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return MOResult.Fail("License key is required.");
            }

            string plain;
            try
            {
                // Any decryption exception, whatever its cause, is reported as the same
                // invalid-key failure.
                plain = _crypto.Decrypt(licenseKey, string.Empty);
            }
            catch (Exception)
            {
                return MOResult.Fail("Invalid license key.");
            }

            // The decrypted text must parse as a date, as the expiry produced by
            // GetOrCreatePlainExpiry does.
            if (!ValidateLicenseKeyDate(plain))
            {
                return MOResult.Fail("Invalid license key.");
            }

            var storedLk = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(storedLk))
            {
                _settings.Set("sml_lk", LicenseKeyHelper.EncryptTrial(_crypto, plain));
                _settings.Set("InstalledPluginVersion", "3.0.0");
                return MOResult.Ok("Success");
            }

            // parts[0] is the plain expiry, the same element GetOrCreatePlainExpiry reads back.
            // The ordinal comparison means the key must decrypt to exactly the stored text.
            var parts = LicenseKeyHelper.GetParts(_crypto, storedLk);
            if (!string.Equals(parts[0], plain, StringComparison.Ordinal))
            {
                return MOResult.Fail("Entered license key does not match generated license key.");
            }

            // On a match the key is rewritten in trial form, replacing the pending form that
            // GetOrCreatePlainExpiry wrote.
            _settings.Set("sml_lk", LicenseKeyHelper.EncryptTrial(_crypto, plain));
            _settings.Set("InstalledPluginVersion", "3.0.0");
            return MOResult.Ok("Success");
        }

        /// <inheritdoc />
        public bool ShouldShowDownloadKey()
        {
            return LicenseKeyHelper.VerifyFirstTimeInstall(_crypto, _settings.Get("sml_lk"));
        }

        /// <summary>
        /// Keeps one expiry per installation. A stored, parseable expiry is returned as is, so
        /// repeated registration attempts send the same date instead of moving it 14 days further
        /// each time.
        /// </summary>
        private string GetOrCreatePlainExpiry()
        {
            var lk = _settings.Get("sml_lk");

            if (!string.IsNullOrEmpty(lk))
            {
                var parts = LicenseKeyHelper.GetParts(_crypto, lk);
                if (parts.Length > 0 && ValidateLicenseKeyDate(parts[0]))
                {
                    return parts[0];
                }
            }

            // en-US formatting puts the month first, which the invariant-culture parse in
            // ValidateLicenseKeyDate reads back the same way. The value stays in pending form
            // until ActivateWithKey confirms it.
            var expiry = DateTime.UtcNow.AddDays(14)
                .ToString(new CultureInfo("en-US"));
            _settings.Set("sml_lk", LicenseKeyHelper.EncryptTrialPending(_crypto, expiry));
            return expiry;
        }

        private static bool ValidateLicenseKeyDate(string plainLicenseKey)
        {
            return !string.IsNullOrEmpty(plainLicenseKey)
                && DateTime.TryParse(plainLicenseKey, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }
    }
}
