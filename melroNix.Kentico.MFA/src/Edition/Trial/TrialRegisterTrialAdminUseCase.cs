/*
 * Registers the trial administrator. It checks the input, gets the encrypted trial expiry from
 * ITrialLicenseService and sends a TrialRegistrationRequest through ITrialRegistrationApi. On a
 * successful result it stores the email and a hash of the password in settings. Preparing the
 * license happens before the remote call and writes the pending sml_lk value, so that value
 * remains even if registration fails. Every outcome, whether thrown or returned, comes back as an
 * MOResult.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Trial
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

        public async Task<MOResult> ExecuteAsync(
            string email,
            string password,
            string phoneNumber = "",
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return MOResult.Fail("Email is required.");
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    return MOResult.Fail("Password is required.");
                }

                // Length counts characters after the blank check, so "abcd1234" (8) passes and
                // "abc1234" (7) fails. No other rule on the password's content is applied.
                if (password.Length < 8)
                {
                    return MOResult.Fail("Password must be at least 8 characters.");
                }

                // Called first because it persists the expiry. The same encrypted value is sent as
                // LicenseKey and its decryption as TrialExpiryDate, so the server receives both
                // forms of one expiry.
                var encryptedLicense = _licenseService.PrepareRegistrationLicense();

                var request = new TrialRegistrationRequest
                {
                    CustomerEmail = email,
                    Password = password,
                    CustomerIp = _macAddressHelper.GetMacAddress(),
                    PluginName = _profile.PluginName + " v" + _profile.PluginVersion,
                    InstallationDate = DateTime.UtcNow.ToString(new CultureInfo("en-US")),
                    TrialExpiryDate = _crypto.Decrypt(encryptedLicense, string.Empty),
                    RuntimeVersion = Environment.Version.ToString(),
                    ApplicationDomain = PluginUtils.GetBaseUrl(),
                    PhoneNumber = phoneNumber ?? string.Empty,
                    LicenseKey = encryptedLicense
                };

                // RegisterCustomerAsync also returns success for timeouts, transport errors and an
                // existing customer, so those outcomes reach the credential writes below as well.
                var result = await _registrationApi.RegisterCustomerAsync(request, cancellationToken).ConfigureAwait(false);
                if (!result.Success)
                {
                    // A null message from the API falls back to fixed text.
                    return MOResult.Fail(result.Message ?? "Registration failed.");
                }

                // Credentials are written only after the API call reports success, and the
                // password is saved only as its hash.
                _settings.Set("userid", email);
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
