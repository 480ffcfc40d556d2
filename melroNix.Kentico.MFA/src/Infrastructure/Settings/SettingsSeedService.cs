/*
 * Fills in default settings without overwriting any non-empty value, so it can run repeatedly. In
 * database mode it waits until the bootstrap store reports the database initialised and a
 * connection string name set. It then seeds the encryption key, then the edition's values, then
 * the log-level flags that every edition shares.
 */
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Infrastructure.Settings
{
    /// <summary>
    /// Seeds defaults for settings that are missing or empty, depending on the plugin edition.
    /// </summary>
    public sealed class SettingsSeedService : ISettingsSeedService
    {
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IBootstrapConfigStore _bootstrap;
        private readonly IConfigCryptoService _crypto;

        public SettingsSeedService(
            ISettingsRepository settings,
            IPluginProfile profile,
            IBootstrapConfigStore bootstrap,
            IConfigCryptoService crypto)
        {
            _settings = settings;
            _profile = profile;
            _bootstrap = bootstrap;
            _crypto = crypto;
        }

        public void SeedDefaultsIfMissing()
        {
            if (_profile.StorageType == StorageType.Database)
            {
                // Mirrors the readiness test of DatabaseSettingsRepository, whose Set does nothing
                // until both bootstrap values are present.
                if (_bootstrap.Get("IsDbInitialized") != "true"
                    || string.IsNullOrWhiteSpace(_bootstrap.Get("ConnectionStringName")))
                {
                    return;
                }
            }

            // Runs before the edition branch, so the key is already stored when the license
            // notification reset receives the crypto service.
            SeedEncryptionKeyIfMissing();

            // Premium and Enterprise share one set of defaults and Trial gets the trial endpoints.
            // Any other edition gets only the encryption key and the log flags.
            switch (_profile.Edition)
            {
                case PluginEdition.Premium:
                case PluginEdition.Enterprise:
                    SeedIfMissing("MelroNixHostName", "https://login.vendor.example");
                    SeedIfMissing("PlanName", "asp_net_saml_module_enterprise_plan");
                    SeedIfMissing("PlanType", "ASP_NET_SAML_20_MODULE_ENTERPRISE");
                    SeedIfMissing("PluginSlug", PluginConstants.PluginSlug);
                    SeedIfMissing("IsUpdateAvailable", "false");
                    SeedLicenseNotificationStateIfMissing();
                    break;

                case PluginEdition.Trial:
                    SeedIfMissing("TrialRegistrationUrl", "https://demo.vendor.example/registercustomer/api/registeredcustomerdata/data");
                    SeedIfMissing("TrialQueryUrl", "https://demo.vendor.example/registercustomer/api/registeredcustomerdata/query");
                    SeedIfMissing("TrialSendOtpUrl", "https://demo.vendor.example/registercustomer/api/auth/sendotp");
                    SeedIfMissing("TrialVerifyOtpUrl", "https://demo.vendor.example/registercustomer/api/auth/validateotp");
                    break;
            }

            // Only error logging is on by default.
            SeedIfMissing("LogErrorEnabled", "true");
            SeedIfMissing("LogInfoEnabled", "false");
            SeedIfMissing("LogWarningEnabled", "false");
            SeedIfMissing("LogDebugEnabled", "false");
        }

        private void SeedIfMissing(string key, string value)
        {
            // A present key with an empty value also counts as missing. This matters for the file
            // repository, where reading a key creates it with an empty value.
            if (!_settings.Contains(key) || string.IsNullOrEmpty(_settings.Get(key)))
            {
                _settings.Set(key, value);
            }
        }

        private void SeedEncryptionKeyIfMissing()
        {
            if (!_settings.Contains("EncryptionKey") || string.IsNullOrEmpty(_settings.Get("EncryptionKey")))
            {
                _settings.Set("EncryptionKey", _crypto.GenerateEncryptionKey());
            }
        }

        private void SeedLicenseNotificationStateIfMissing()
        {
            // Same empty-counts-as-missing test, but the default state comes from CronUtils rather
            // than from a literal.
            if (!_settings.Contains("LicenseNotificationState") || string.IsNullOrEmpty(_settings.Get("LicenseNotificationState")))
            {
                Utils.CronUtils.ResetLicenseNotificationEmailState(_crypto, _settings);
            }
        }
    }
}
