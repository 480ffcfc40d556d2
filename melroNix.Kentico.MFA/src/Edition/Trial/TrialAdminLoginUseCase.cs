/*
 * Signs an administrator in to the trial edition along one of two paths, chosen by what the
 * settings hold. When both an email and a password hash are stored, the input is checked against
 * them and nothing else happens. When either is missing, the call is treated as first-time setup:
 * it validates the password, registers the customer through the registration API, and only on
 * success stores the email and a hash of the password. On success both paths record the email in
 * the session context, and every exception becomes a logged failure result.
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

namespace melroNix.Kentico.MFA.Edition.Trial;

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
            var storedEmail = _settings.Get("userid");
            var storedPasswordHash = _settings.Get("password");

            // Both values must be present for the existing-account path; if only one is stored, a
            // new registration is attempted and then overwrites both.
            if (!string.IsNullOrEmpty(storedEmail) && !string.IsNullOrEmpty(storedPasswordHash))
            {
                // The email comparison is exact and case-sensitive, so an address with different
                // casing is rejected.
                if (email == storedEmail && _passwordHasher.VerifyHashedPassword(storedPasswordHash, password))
                {
                    _session.SetAdminEmail(email);
                    return MOResult.Ok("Success");
                }

                return MOResult.Fail("Invalid credentials.");
            }

            // These password rules apply only on first setup, because stored accounts are checked
            // only against the hash. For example, a 7-character password fails the length check,
            // while a blank one already fails here.
            if (string.IsNullOrWhiteSpace(password))
            {
                return MOResult.Fail("Password is required.");
            }

            if (password.Length < 8)
            {
                return MOResult.Fail("Password must be at least 8 characters.");
            }

            // The prepared license is sent as the license key and is also decrypted to fill the
            // expiry date field, so both fields come from the same value.
            var preparedLicense = _licenseService.PrepareRegistrationLicense();

            var request = new TrialRegistrationRequest
            {
                CustomerEmail = email,
                Password = password,
                CustomerIp = _macAddressHelper.GetMacAddress(),
                PluginName = $"{_profile.PluginName} v{_profile.PluginVersion}",
                InstallationDate = DateTime.UtcNow.ToString(new CultureInfo("en-US")),
                TrialExpiryDate = _crypto.Decrypt(preparedLicense, ""),
                RuntimeVersion = Environment.Version.ToString(),
                ApplicationDomain = PluginUtils.GetBaseUrl(),
                PhoneNumber = string.Empty,
                LicenseKey = preparedLicense
            };

            var registration = await _registrationApi.RegisterCustomerAsync(request, cancellationToken).ConfigureAwait(false);
            // A failed registration returns before any setting is written, so the next attempt
            // takes the setup path again.
            if (!registration.Success)
            {
                return MOResult.Fail(registration.Message ?? "Registration failed.");
            }

            // Once both the email and the hash are stored, later calls take the existing-account
            // path.
            _settings.Set("userid", email);
            _settings.Set("password", _passwordHasher.HashPassword(password));
            _session.SetAdminEmail(email);

            _logger.LogInformation("Trial admin signed in.");
            return MOResult.Ok("Success");
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation of the registration call, are logged, and the
            // caller gets a generic message that does not reveal the cause.
            _logger.LogError("Trial admin login failed.", ex);
            return MOResult.Fail("Unable to sign in. Please try again.");
        }
    }
}
