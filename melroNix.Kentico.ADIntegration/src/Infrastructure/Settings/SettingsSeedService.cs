/*
 * Fills in default settings that are missing or empty: an encryption key, edition-specific
 * licensing values, logging switches and storage-specific LDAP defaults. For database storage it
 * does nothing until the bootstrap store reports the database as initialised and names a
 * connection string. Once that holds, it applies migrations and makes sure the site-0 AD sync
 * options record exists. Existing non-empty settings are never overwritten.
 */
using System;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Infrastructure.Configuration;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Settings
{
    public sealed class SettingsSeedService : ISettingsSeedService
    {
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IBootstrapConfigStore _bootstrap;
        private readonly IConfigCryptoService _crypto;
        private readonly IKenticoAdSyncOptionsRepository _adSyncOptions;

        public SettingsSeedService(
            ISettingsRepository settings,
            IPluginProfile profile,
            IBootstrapConfigStore bootstrap,
            IConfigCryptoService crypto,
            IKenticoAdSyncOptionsRepository adSyncOptions)
        {
            _settings = settings;
            _profile = profile;
            _bootstrap = bootstrap;
            _crypto = crypto;
            _adSyncOptions = adSyncOptions;
        }

        public void SeedDefaultsIfMissing()
        {
            // The bootstrap flag must be exactly "true"; values such as "True" or "1" leave
            // database storage unseeded.
            if (_profile.StorageType == StorageType.Database &&
                (_bootstrap.Get("IsDbInitialized") != "true" ||
                 string.IsNullOrWhiteSpace(_bootstrap.Get("ConnectionStringName"))))
            {
                return;
            }

            // Runs before the edition switch, whose license notification step is handed the crypto
            // service and settings.
            SeedEncryptionKeyIfMissing();

            // Trial gets only its two registration endpoints, and Premium and Enterprise share the
            // host and plan values. Any other edition value skips both branches.
            switch (_profile.Edition)
            {
                case PluginEdition.Trial:
                    SeedIfMissing("TrialRegistrationUrl", "https://demo.licensing.example/registercustomer/api/registeredcustomerdata/data");
                    SeedIfMissing("TrialQueryUrl", "https://demo.licensing.example/registercustomer/api/registeredcustomerdata/query");
                    break;

                case PluginEdition.Premium:
                case PluginEdition.Enterprise:
                    SeedIfMissing("MelroNixHostName", "https://login.licensing.example");
                    SeedIfMissing("PlanName", "asp_net_kentico_ad_module_trial_plan");
                    SeedIfMissing("PlanType", "ASP_NET_KENTICO_AD_MODULE_TRIAL");
                    SeedIfMissing("PluginSlug", PluginConstants.PluginSlug);
                    SeedIfMissing("InstalledPluginVersion", PluginConstants.PluginVersion);
                    SeedIfMissing("IsUpdateAvailable", "false");
                    SeedLicenseNotificationStateIfMissing();
                    break;
            }

            SeedIfMissing("LogErrorEnabled", "true");
            SeedIfMissing("LogInfoEnabled", "false");
            SeedIfMissing("LogWarningEnabled", "false");
            SeedIfMissing("LogDebugEnabled", "false");

            if (_profile.StorageType == StorageType.Database)
            {
                var connectionName = _bootstrap.Get("ConnectionStringName");
                var connectionString = ConnectionStringService.ResolveConnectionString(connectionName);
                // Migrations run on every call for database storage, before the default AD sync
                // options record is fetched or created.
                KenticoAdDbContext.ApplyMigrations(connectionString);
                _adSyncOptions.GetOrCreateDefault(0);
            }
            else
            {
                // Only non-database storage gets flat LDAP keys; database storage keeps LDAP
                // values in the AD sync options record.
                SeedIfMissing("LdapPort", "389");
                SeedIfMissing("LdapUseSsl", "false");
            }
        }

        private void SeedIfMissing(string key, string value)
        {
            // A key that exists with an empty value counts as missing and is overwritten with the
            // default.
            if (!_settings.Contains(key) || string.IsNullOrEmpty(_settings.Get(key)))
            {
                _settings.Set(key, value);
            }
        }

        private void SeedEncryptionKeyIfMissing()
        {
            // Same rule as SeedIfMissing, but the value is a newly generated key, so generation
            // happens only when a key is actually needed.
            if (!_settings.Contains("EncryptionKey") || string.IsNullOrEmpty(_settings.Get("EncryptionKey")))
            {
                _settings.Set("EncryptionKey", _crypto.GenerateEncryptionKey());
            }
        }

        private void SeedLicenseNotificationStateIfMissing()
        {
            if (!_settings.Contains("LicenseNotificationState") || string.IsNullOrEmpty(_settings.Get("LicenseNotificationState")))
            {
                CronUtils.ResetLicenseNotificationEmailState(_crypto, _settings);
            }
        }
    }
}
