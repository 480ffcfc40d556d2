/*
 * Serves the trial edition's account page. It builds the displayed license details from stored
 * settings, clears the stored trial key on deactivation, and re-sends a registration with the
 * admin's password to fetch license data. GetDetails reads the encrypted "sml_lk" setting and
 * derives the expiry and status through LicenseKeyHelper and CronUtils. FetchLicenseAsync gets its
 * key from the trial license service, which in TrialLicenseService creates and stores "sml_lk"
 * when it is missing. Every license member here works on that one setting, and ChangeAccount
 * leaves it untouched.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Trial;

/// <summary>Trial account setup using the current in-use license from AAP registration.</summary>
public sealed class TrialAccountSetupService : IAccountSetupService
{
    /// <summary>
    /// Shown in place of the customer ID and the license key.
    /// </summary>
    private const string TrialLicensePlaceholder = "[Trial License]";
    private readonly ISettingsRepository _settings;
    private readonly ITrialLicenseService _licenseService;
    private readonly ITrialRegistrationApi _registrationApi;
    private readonly IMacAddressHelper _macAddressHelper;
    private readonly IPluginProfile _profile;
    private readonly IConfigCryptoService _crypto;
    private readonly IPluginLogger _logger;

    public TrialAccountSetupService(
        ISettingsRepository settings,
        ITrialLicenseService licenseService,
        ITrialRegistrationApi registrationApi,
        IMacAddressHelper macAddressHelper,
        IPluginProfile profile,
        IConfigCryptoService crypto,
        IPluginLogger logger)
    {
        _settings = settings;
        _licenseService = licenseService;
        _registrationApi = registrationApi;
        _macAddressHelper = macAddressHelper;
        _profile = profile;
        _crypto = crypto;
        _logger = logger;
    }

    public Task<AccountSetupDetails> GetDetails()
    {
        var encryptedLicense = _settings.Get("sml_lk");
        var storedExpiry = LicenseKeyHelper.GetTrialLicenseExpiry(_crypto, encryptedLicense);
        // If the stored expiry cannot be parsed, the expiry falls back to today's UTC date instead
        // of failing.
        var licenseExpiry = PluginUtils.TryParseLicenseExpiryDate(storedExpiry, out var parsedExpiry)
            ? parsedExpiry
            : DateTime.UtcNow.Date;

        var details = new AccountSetupDetails
        {
            CustomerId = TrialLicensePlaceholder,
            CustomerEmail = _settings.Get("userid"),
            LicenseKey = TrialLicensePlaceholder,
            PluginName = _profile.PluginName,
            LicenseType = "Trial",
        };
        // The status is Expired when either condition holds: the trial is not activated, or the
        // expiry check reports it as past.
        details.LicenseStatus = !LicenseKeyHelper.IsTrialActivated(_crypto, encryptedLicense)
            || CronUtils.IsTrialLicenseExpired(licenseExpiry, DateTime.UtcNow.Date)
                ? "Expired"
                : "Active";
        // The display date is formatted from the raw stored string, not from the parsed value, so
        // an unparsable expiry still reaches FormatDisplayDate while the status check above uses
        // today's date.
        details.LicenseExpiryDate = PluginUtils.FormatDisplayDate(storedExpiry);
        details.SupportExpiryDate = "Not available";
        details.IsRequirePassword = true;
        details.FetchButtonText = "Fetch License";

        // All the work is synchronous, and the task only fits the interface.
        return Task.FromResult(details);
    }

    public Task DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        // With sml_lk empty, the next PrepareRegistrationLicense call in TrialLicenseService
        // creates a fresh 14-day expiry, and the next activation stores any valid key without a
        // match check.
        _settings.Set("sml_lk", string.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// SmlLk must persist so the editable trial expiry cannot be reset by removing the account.
    /// </summary>
    public void ChangeAccount()
    {
    }

    /// <summary>
    /// Re-sends registration using the current customer and in-use license from AAP.
    /// </summary>
    public async Task<MOResult> FetchLicenseAsync(string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var email = _settings.Get("userid");
            // The admin email comes from settings, so this only works after a first sign-in has
            // stored it.
            if (string.IsNullOrEmpty(email))
                return MOResult.Fail("Admin email is not configured.");

            if (string.IsNullOrWhiteSpace(password))
                return MOResult.Fail("Password is required to fetch license details.");

            // Both the installation date and the expiry date are sent as the current UTC time in
            // en-US format. The login use case instead sends the decrypted expiry.
            var request = new TrialRegistrationRequest
            {
                CustomerEmail = email,
                Password = password,
                CustomerIp = _macAddressHelper.GetMacAddress(),
                InstallationDate = DateTime.UtcNow.ToString(new CultureInfo("en-US")),
                TrialExpiryDate = DateTime.UtcNow.ToString(new CultureInfo("en-US")),
                RuntimeVersion = Environment.Version.ToString(),
                ApplicationDomain = PluginUtils.GetBaseUrl(),
                PhoneNumber = string.Empty,
                LicenseKey = _licenseService.PrepareRegistrationLicense(),
            };

            // The API result is returned as it is, and no settings are changed here, even on
            // success.
            return await _registrationApi
                .RegisterCustomerAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and reported as one generic failure.
            _logger.LogError("Trial fetch license failed.", ex);
            return MOResult.Fail("Unable to fetch license.");
        }
    }
}
