/*
 * Registers a trial-edition admin. It checks the email and password, asks the trial license
 * service for a registration license, and builds a request from that license plus plugin profile,
 * machine and site details for the trial registration API. The email and a hashed password are
 * saved under "userid" and "password", which the login flow later reads, only after the API
 * reports success. Validation failures, API failures and exceptions all come back as failed
 * results rather than being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Trial
{
    public sealed class TrialRegisterTrialAdminUseCase : IRegisterTrialAdminUseCase
    {
        private readonly ISettingsRepository _settings;
        private readonly ITrialRegistrationApi _registrationApi;
        private readonly ITrialLicenseService _licenseService;
        private readonly IPluginProfile _profile;
        private readonly IPasswordHasher _passwordHasher;
        private readonly IMacAddressHelper _macAddressHelper;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;

        public TrialRegisterTrialAdminUseCase(
            ISettingsRepository settings,
            ITrialRegistrationApi registrationApi,
            ITrialLicenseService licenseService,
            IPluginProfile profile,
            IPasswordHasher passwordHasher,
            IMacAddressHelper macAddressHelper,
            IConfigCryptoService crypto,
            IPluginLogger logger)
        {
            _settings = settings;
            _registrationApi = registrationApi;
            _licenseService = licenseService;
            _profile = profile;
            _passwordHasher = passwordHasher;
            _macAddressHelper = macAddressHelper;
            _crypto = crypto;
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(string email, string password, string phoneNumber = "", CancellationToken cancellationToken = default)
        {
            try
            {
                // Checks run in order, so a blank email is reported even when the password is also
                // missing.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return MOResult.Fail("Email is required.");
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    return MOResult.Fail("Password is required.");
                }

                // Characters are counted as given, whitespace included: "abcdefg" (7) fails and
                // "abcdefgh" (8) passes.
                if (password.Length < 8)
                {
                    return MOResult.Fail("Password must be at least 8 characters.");
                }

                // The prepared license is sent encrypted as LicenseKey, and its decryption through
                // the crypto service is sent as the trial expiry date.
                string encryptedLicenseKey = _licenseService.PrepareRegistrationLicense();
                string licenseExpiry = _crypto.Decrypt(encryptedLicenseKey, string.Empty);

                // InstallationDate is the current UTC time in the en-US culture, so its layout
                // does not follow the server's locale. PluginName joins name and version, so
                // "Plugin" and "1.2" give "Plugin v1.2". A null phone number is sent as empty.
                TrialRegistrationRequest request = new TrialRegistrationRequest
                {
                    CustomerEmail = email,
                    Password = password,
                    CustomerIp = _macAddressHelper.GetMacAddress(),
                    PluginName = _profile.PluginName + " v" + _profile.PluginVersion,
                    InstallationDate = DateTime.UtcNow.ToString(new System.Globalization.CultureInfo("en-US")),
                    TrialExpiryDate = licenseExpiry,
                    RuntimeVersion = Environment.Version.ToString(),
                    ApplicationDomain = PluginUtils.GetBaseUrl(),
                    PhoneNumber = phoneNumber ?? string.Empty,
                    LicenseKey = encryptedLicenseKey
                };

                MOResult registrationResult = await _registrationApi.RegisterCustomerAsync(request, cancellationToken).ConfigureAwait(false);
                // The API's own message is passed through, and a null message falls back to the
                // generic text. Nothing is saved to settings on this path.
                if (!registrationResult.Success)
                {
                    return MOResult.Fail(registrationResult.Message ?? "Registration failed.");
                }

                _settings.Set("userid", email);
                // Only the hash is stored, not the plain password.
                _settings.Set("password", _passwordHasher.HashPassword(password));

                _logger.LogInformation("Trial admin registered.");
                return MOResult.Ok("Success");
            }
            catch (Exception ex)
            {
                _logger.LogError("Trial admin registration failed.", ex);
                return MOResult.Fail("Unable to register. Please try again.");
            }
        }
    }
}
