/*
 * Backs the account screen of the trial edition. GetDetails reads the stored admin email and
 * encrypted license key from settings and turns them into display details. DeactivateLicenseAsync
 * blanks that stored key, and FetchLicenseAsync sends a registration request built from the stored
 * email and a password the caller supplies. The key under "sml_lk" is the state the first two
 * share, so after deactivation GetDetails works from an empty key. The class holds no state of its
 * own beyond the injected services.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Trial;

public sealed class TrialAccountSetupService : IAccountSetupService
{
    /// <summary>
    /// Put in both the customer id and the license key fields of the trial details in place of real
    /// values.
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
        // The stored key is read once and given to both the expiry lookup and the activation
        // check, so both judge the same value.
        var licenseKey = _settings.Get("sml_lk");
        var expiry = LicenseKeyHelper.GetTrialLicenseExpiry(_crypto, licenseKey);

        var details = new AccountSetupDetails
        {
            CustomerId = TrialLicensePlaceholder,
            CustomerEmail = _settings.Get("userid"),
            LicenseKey = TrialLicensePlaceholder,
            PluginName = _profile.PluginName,
            LicenseType = "Trial"
        };

        // A key that IsTrialActivated rejects is reported as Expired without its date being looked
        // at.
        if (!LicenseKeyHelper.IsTrialActivated(_crypto, licenseKey))
        {
            details.LicenseStatus = "Expired";
        }
        else
        {
            // An expiry that cannot be parsed falls back to today's UTC date, so the status then
            // depends on how IsTrialLicenseExpired treats an expiry equal to today.
            var expiryDate = PluginUtils.TryParseLicenseExpiryDate(expiry, out var parsed)
                ? parsed
                : DateTime.UtcNow.Date;
            details.LicenseStatus = CronUtils.IsTrialLicenseExpired(expiryDate, DateTime.UtcNow.Date)
                ? "Expired"
                : "Active";
        }

        // The display date is built from the raw expiry value, not from the fallback chosen above.
        details.LicenseExpiryDate = PluginUtils.FormatDisplayDate(expiry);
        details.SupportExpiryDate = "Not available";
        // The screen must ask for a password because FetchLicenseAsync needs one.
        details.IsRequirePassword = true;
        details.FetchButtonText = "Fetch License";
        // All work here is synchronous, and the returned task is already completed.
        return Task.FromResult(details);
    }

    public Task DeactivateLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the stored key is the whole deactivation: no remote call is made and the token
        // is not consulted.
        _settings.Set("sml_lk", string.Empty);
        return Task.CompletedTask;
    }

    public void ChangeAccount()
    {
    }

    /// <summary>
    /// Returns the registration API's result unchanged, whether it succeeds or fails, and saves
    /// nothing locally.
    /// </summary>
    public async Task<MOResult> FetchLicenseAsync(string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var email = _settings.Get("userid");
            // The email is checked before the password, so when neither is present the caller sees
            // the email message.
            if (string.IsNullOrEmpty(email))
            {
                return MOResult.Fail("Admin email is not configured.");
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                return MOResult.Fail("Password is required to fetch license details.");
            }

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
                LicenseKey = _licenseService.PrepareRegistrationLicense()
            };

            return await _registrationApi.RegisterCustomerAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from building the request or from the API call, including
            // cancellation, ends here as a logged, generic failure.
            _logger.LogError("Trial fetch license failed.", ex);
            return MOResult.Fail("Unable to fetch license.");
        }
    }
}
