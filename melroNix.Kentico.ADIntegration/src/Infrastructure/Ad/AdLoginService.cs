/*
 * Performs an AD-backed sign-in. After checking the input, the stored license and the site-0
 * AllowAdLogin option, it authenticates against AD with the site-0 attribute mappings. It then
 * signs the matching user into Kentico using the attributes AD returned. Each failure, including
 * any exception inside the main block, becomes an AdLoginResult failure with a user-facing message
 * rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Interfaces;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Ad
{
    public sealed class AdLoginService : IAdLoginService
    {
        private readonly IKenticoAdSyncOptionsRepository _adSyncOptions;
        private readonly IUserAttributeMappingService _attributeMappings;
        private readonly IAdReader _adReader;
        private readonly IKenticoUserLoginService _kenticoUserLogin;
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginProfile _profile;
        private readonly IPluginLogger _logger;

        public AdLoginService(
            IKenticoAdSyncOptionsRepository adSyncOptions,
            IUserAttributeMappingService attributeMappings,
            IAdReader adReader,
            IKenticoUserLoginService kenticoUserLogin,
            ISettingsRepository settings,
            IConfigCryptoService crypto,
            IPluginProfile profile,
            IPluginLogger logger)
        {
            _adSyncOptions = adSyncOptions ?? throw new ArgumentNullException(nameof(adSyncOptions));
            _attributeMappings = attributeMappings ?? throw new ArgumentNullException(nameof(attributeMappings));
            _adReader = adReader ?? throw new ArgumentNullException(nameof(adReader));
            _kenticoUserLogin = kenticoUserLogin ?? throw new ArgumentNullException(nameof(kenticoUserLogin));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            // Unlike the other dependencies the logger is not null-checked, so a null logger is
            // accepted and every log call below is null-conditional, skipping logging in that
            // case.
            _logger = logger;
        }

        public async Task<AdLoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            // Missing input fails before anything is logged or the license is read; only the
            // username is trimmed, so spaces around the password are sent to AD as typed.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return AdLoginResult.Failed("Username and password are required.");
            }

            username = username.Trim();

            try
            {
                // The license check runs before the options lookup, so an invalid license blocks
                // login even when AllowAdLogin is enabled.
                if (!IsLicenseValidForAdLogin())
                {
                    _logger?.LogWarning("[AD Login] Blocked: license invalid or expired.");
                    return AdLoginResult.Failed("AD login is unavailable because the plugin license is invalid or expired.");
                }

                // Site id 0 is used for both the options and the mappings; a null options row or
                // AllowAdLogin false, its default, blocks login.
                var options = _adSyncOptions.GetOrCreateDefault(0);
                if (options == null || !options.AllowAdLogin)
                {
                    _logger?.LogWarning("[AD Login] Blocked: Allow AD Login is disabled.");
                    return AdLoginResult.Failed("AD authentication is currently disabled.");
                }

                var mappings = _attributeMappings.GetBasicMappings(0);
                // Rebuilt case-insensitively: blank keys are dropped, null values become empty
                // strings, and keys differing only by case collapse with the later value winning,
                // so "mail" then "Mail" keeps the second pair's value.
                var mappingDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (mappings != null)
                {
                    foreach (var pair in mappings)
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Key))
                        {
                            mappingDict[pair.Key] = pair.Value ?? string.Empty;
                        }
                    }
                }

                _logger?.LogInformation($"[AD Login] Authenticating user: {username}");

                // Auth password against AD directly — never stored in Kentico DB
                // (resumed on the request: the Kentico sign-in below sets the forms cookie on its response)
                var adUser = await _adReader.AuthenticateAndGetUserAsync(username, password, mappingDict, cancellationToken).ConfigureAwait(true);
                if (adUser == null)
                {
                    _logger?.LogWarning($"[AD Login] Invalid credentials or user not found: {username}");
                    return AdLoginResult.Failed("Invalid AD credentials or user not found.");
                }

                _logger?.LogInformation($"[AD Login] Success for user '{adUser.Username}'.");

                // The Kentico sign-in uses the username AD returned, not the trimmed input, and
                // its failure message is passed to the caller unchanged.
                var kenticoLogin = await _kenticoUserLogin.SignInFromAdUserAsync(adUser.Username, adUser.Email, adUser.FirstName, adUser.LastName, cancellationToken).ConfigureAwait(false);
                if (!kenticoLogin.Success)
                {
                    return AdLoginResult.Failed(kenticoLogin.Message);
                }

                return AdLoginResult.Succeeded(
                    adUser.Username,
                    adUser.Email,
                    adUser.FirstName,
                    adUser.LastName);
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, so a cancelled login returns this generic failure
                // instead of propagating OperationCanceledException.
                _logger?.LogError($"[AD Login] Failed for user: {username}", ex);
                return AdLoginResult.Failed("AD login failed. Please try again or contact your administrator.");
            }
        }

        /// <summary>
        /// Returns false when the "sml_lk" setting is empty, the key is not trial-activated, or its
        /// expiry string cannot be parsed; otherwise the result rests on CronUtils comparing that
        /// expiry with today's UTC date.
        /// </summary>
        private bool IsLicenseValidForAdLogin()
        {
            var licenseKey = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(licenseKey)
                || !LicenseKeyHelper.IsTrialActivated(_crypto, licenseKey))
            {
                return false;
            }

            var expiryStr = LicenseKeyHelper.GetTrialLicenseExpiry(_crypto, licenseKey);
            if (!PluginUtils.TryParseLicenseExpiryDate(expiryStr, out var expiry))
            {
                return false;
            }

            return !CronUtils.IsTrialLicenseExpired(expiry, DateTime.UtcNow.Date);
        }
    }
}
