/*
 * Signs in the trial admin. It checks locally against a stored email and password hash, or on
 * first use registers with the remote registration API and then stores those credentials. Once
 * both the "userid" and "password" settings exist, only the local check runs and the API is not
 * called. Before that, a successful registration is the only path here that writes them. The
 * session's admin email is set on either kind of success, and any exception becomes a generic
 * failure message.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Trial;

public sealed class TrialAdminLoginUseCase : IAdminLoginUseCase
{
    private readonly ISettingsRepository _settings;
    private readonly ITrialRegistrationApi _registrationApi;
    private readonly ITrialLicenseService _licenseService;
    private readonly ISessionAdminContext _session;
    private readonly IPluginProfile _profile;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IMacAddressHelper _macAddressHelper;
    private readonly IConfigCryptoService _crypto;
    private readonly IPluginLogger _logger;

    public TrialAdminLoginUseCase(
        ISettingsRepository settings,
        ITrialRegistrationApi registrationApi,
        ITrialLicenseService licenseService,
        ISessionAdminContext session,
        IPluginProfile profile,
        IPasswordHasher passwordHasher,
        IMacAddressHelper macAddressHelper,
        IConfigCryptoService crypto,
        IPluginLogger logger)
    {
        _settings = settings;
        _registrationApi = registrationApi;
        _licenseService = licenseService;
        _session = session;
        _profile = profile;
        _passwordHasher = passwordHasher;
        _macAddressHelper = macAddressHelper;
        _crypto = crypto;
        _logger = logger;
    }

    public async Task<MOResult> ExecuteAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var savedEmail = _settings.Get("userid");
            var savedPasswordHash = _settings.Get("password");

            // Trial supports local admin re-login after registration/activation.
            if (!string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPasswordHash))
            {
                // The email comparison is ordinal and case-sensitive. A wrong email and a wrong
                // password give the same message.
                if (email == savedEmail && _passwordHasher.VerifyHashedPassword(savedPasswordHash, password))
                {
                    _session.SetAdminEmail(email);
                    return MOResult.Ok("Success");
                }

                // Stored credentials stop any new registration, so a different email cannot
                // register through this method once an admin exists.
                return MOResult.Fail("Invalid credentials.");
            }

            if (string.IsNullOrWhiteSpace(password))
                return MOResult.Fail("Password is required.");

            // The empty and length rules apply only to first registration. A local re-login
            // accepts whatever matches the stored hash.
            if (password.Length < 8)
            {
                return MOResult.Fail("Password must be at least 8 characters.");
            }

            // This runs before the request is built because it may create and save the trial
            // expiry in sml_lk. The same encrypted value is decrypted for the expiry date field
            // and sent as the license key.
            var encryptedLicenseKey = _licenseService.PrepareRegistrationLicense();
            var request = new TrialRegistrationRequest
            {
                CustomerEmail = email,
                Password = password,
                CustomerIp = _macAddressHelper.GetMacAddress(),
                PluginName = $"{_profile.PluginName} v{_profile.PluginVersion}",
                InstallationDate = DateTime.UtcNow.ToString(new CultureInfo("en-US")),
                TrialExpiryDate = _crypto.Decrypt(encryptedLicenseKey, string.Empty),
                RuntimeVersion = Environment.Version.ToString(),
                ApplicationDomain = PluginUtils.GetBaseUrl(),
                PhoneNumber = string.Empty,
                LicenseKey = encryptedLicenseKey,
            };

            // Cancellation here throws and ends in the catch below, not in a registration failure.
            var result = await _registrationApi.RegisterCustomerAsync(request, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
                return MOResult.Fail(result.Message ?? "Registration failed.");

            // Credentials are saved only after the API succeeds, so a failed registration leaves
            // the first-use state and the next attempt registers again.
            _settings.Set("userid", email);
            _settings.Set("password", _passwordHasher.HashPassword(password));
            _session.SetAdminEmail(email);
            _logger.LogInformation("Trial admin signed in.");
            return MOResult.Ok("Success");
        }
        catch (Exception ex)
        {
            _logger.LogError("Trial admin login failed.", ex);
            return MOResult.Fail("Unable to sign in. Please try again.");
        }
    }
}
