/*
 * Manages the trial license held in the encrypted "sml_lk" setting. It creates a 14-day expiry
 * when first needed, hands it out encrypted for registration, and activates an entered key only if
 * the key decrypts to a date that fits the stored value. GetOrCreatePlainExpiry supplies the date,
 * and LicenseKeyHelper wraps it as pending or as activated. ActivateWithKey compares the entered
 * plain text with the first part of the stored value.
 */
using System;
using System.Globalization;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Trial;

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

    public string PrepareRegistrationLicense()
    {
        var plainExpiry = GetOrCreatePlainExpiry();
        return _crypto.Encrypt(plainExpiry);
    }

    public MOResult ActivateWithKey(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return MOResult.Fail("License key is required.");

        string plainKey;
        try
        {
            // A key that cannot be decrypted is rejected with the same message as one that
            // decrypts to something other than a date.
            plainKey = _crypto.Decrypt(licenseKey, string.Empty);
        }
        catch
        {
            return MOResult.Fail("Invalid license key.");
        }

        if (!ValidateLicenseKeyDate(plainKey))
            return MOResult.Fail("Invalid license key.");

        var encryptedSmlLk = _settings.Get("sml_lk");
        // With no stored value, any key that decrypts to a date is accepted and stored as
        // activated. With a stored value, the key must equal its first part.
        if (string.IsNullOrEmpty(encryptedSmlLk))
        {
            _settings.Set("sml_lk",
                LicenseKeyHelper.EncryptTrial(_crypto, plainKey));
            return MOResult.Ok("Success");
        }

        var parts = LicenseKeyHelper.GetParts(_crypto, encryptedSmlLk);
        var existingPlain = parts[0];
        // The comparison is ordinal, so the key must match the stored expiry text character for
        // character.
        if (!string.Equals(existingPlain, plainKey, StringComparison.Ordinal))
            return MOResult.Fail("Entered license key does not match generated license key.");

        _settings.Set("sml_lk", LicenseKeyHelper.EncryptTrial(_crypto, plainKey));
        return MOResult.Ok("Success");
    }

    public bool ShouldShowDownloadKey() =>
        LicenseKeyHelper.VerifyFirstTimeInstall(_crypto, _settings.Get("sml_lk"));

    private string GetOrCreatePlainExpiry()
    {
        var encrypted = _settings.Get("sml_lk");
        if (!string.IsNullOrEmpty(encrypted))
        {
            var parts = LicenseKeyHelper.GetParts(_crypto, encrypted);
            // A stored expiry that still parses is reused, so repeated registrations keep the same
            // date. An unparsable one is replaced with a new 14-day expiry.
            if (parts.Length > 0 && ValidateLicenseKeyDate(parts[0]))
                return parts[0];
        }

        // The value is the current UTC time plus 14 days, written in en-US month/day/year form
        // with AM/PM, and stored as pending until a key is activated.
        var plainExpiry = DateTime.UtcNow.AddDays(14).ToString(new CultureInfo("en-US"));
        _settings.Set(
            "sml_lk",
            LicenseKeyHelper.EncryptTrialPending(_crypto, plainExpiry));
        return plainExpiry;
    }

    private static bool ValidateLicenseKeyDate(string plainLicenseKey)
    {
        // The invariant culture reads the en-US month/day order written above. Only a successful
        // parse is checked, not whether the date has passed.
        return !string.IsNullOrEmpty(plainLicenseKey)
               && DateTime.TryParse(plainLicenseKey, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
}
