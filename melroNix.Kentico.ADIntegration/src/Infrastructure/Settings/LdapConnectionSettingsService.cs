/*
 * Loads and saves LDAP connection settings from one of two sources: flat settings keys, or the
 * stored AD sync options record for site 0. The profile's StorageType picks the source on each
 * call. Passwords are encrypted through IConfigCryptoService on save and decrypted on load. After
 * a save, the settings are reloaded from storage and copied into the live IOptions<AdSyncOptions>
 * value. ApplyTo likewise copies freshly loaded values into any LdapConnectionOptions it receives,
 * so consumers see what was persisted rather than what was passed in.
 */
using System;
using System.Globalization;
using AdSync.Net.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Settings
{
    /// <summary>
    /// LDAP directory settings — settings keys or the module's stored AD sync options.
    /// </summary>
    public sealed class LdapConnectionSettingsService : ILdapConnectionSettingsService
    {
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;
        private readonly IServiceProvider _services;
        private readonly IPluginProfile _profile;
        private readonly IKenticoAdSyncOptionsRepository _adSyncOptions;

        public LdapConnectionSettingsService(
            ISettingsRepository settings,
            IConfigCryptoService crypto,
            IServiceProvider services,
            IPluginProfile profile,
            IKenticoAdSyncOptionsRepository adSyncOptions)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _crypto = crypto ?? throw new ArgumentNullException(nameof(crypto));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
            _adSyncOptions = adSyncOptions ?? throw new ArgumentNullException(nameof(adSyncOptions));
        }

        public LdapConnectionSettings Load()
        {
            return UsesAdSettingsTable() ? LoadFromAdSettingsTable() : LoadFromSettingsKeys();
        }

        public void Save(LdapConnectionSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (UsesAdSettingsTable())
            {
                SaveToAdSettingsTable(settings);
            }
            else
            {
                SaveToSettingsKeys(settings);
            }

            // Reloads instead of reusing the argument, so the live options get the stored, trimmed
            // values. They also get the stored password even when a blank password left the old
            // one in place.
            ApplyToLiveOptions(Load());
        }

        public void ApplyTo(LdapConnectionOptions ldap)
        {
            if (ldap == null)
                throw new ArgumentNullException(nameof(ldap));

            // Always read directly from the source (settings keys or DB).
            var loaded = Load();
            
            ApplyValues(ldap, loaded);
        }

        private bool UsesAdSettingsTable()
        {
            return _profile.StorageType == StorageType.Database;
        }

        private LdapConnectionSettings LoadFromAdSettingsTable()
        {
            // Site id 0 is the only record read or written here; GetOrCreateDefault creates it
            // when it is absent.
            var options = _adSyncOptions.GetOrCreateDefault(0);
            var ldap = options.Connection?.Ldap ?? new LdapConnectionOptions();
            return new LdapConnectionSettings
            {
                Server = ldap.Server ?? string.Empty,
                Port = ldap.Port > 0 ? ldap.Port : (ldap.UseSsl ? 636 : 389),
                UseSsl = ldap.UseSsl,
                Username = ldap.Username ?? string.Empty,
                Password = DecryptAdSettingsPassword(ldap.Password),
                UserBaseDn = ldap.UserBaseDn ?? string.Empty,
                GroupBaseDn = ldap.GroupBaseDn ?? string.Empty
            };
        }

        private void SaveToAdSettingsTable(LdapConnectionSettings settings)
        {
            var options = _adSyncOptions.GetOrCreateDefault(0);
            // Missing Connection or Ldap objects are created, so a first save on a fresh record
            // has somewhere to write.
            options.Connection = options.Connection ?? new AdConnectionOptions();
            // Saving always switches the stored connection type to LDAP.
            options.Connection.Type = AdConnectionType.Ldap;
            options.Connection.Ldap = options.Connection.Ldap ?? new LdapConnectionOptions();

            var ldap = options.Connection.Ldap;
            ldap.Server = settings.Server?.Trim() ?? string.Empty;
            ldap.Port = settings.Port;
            ldap.UseSsl = settings.UseSsl;
            // Domain is always cleared; this service never reads or keeps a domain value.
            ldap.Domain = string.Empty;
            ldap.Username = settings.Username?.Trim() ?? string.Empty;
            ldap.UserBaseDn = settings.UserBaseDn?.Trim() ?? string.Empty;
            ldap.GroupBaseDn = settings.GroupBaseDn?.Trim() ?? string.Empty;

            // A blank or whitespace password keeps the stored encrypted password, so the settings
            // can be saved without entering the password again.
            if (!string.IsNullOrWhiteSpace(settings.Password))
            {
                ldap.Password = _crypto.Encrypt(settings.Password);
            }

            _adSyncOptions.CreateOrUpdate(options);
        }

        private LdapConnectionSettings LoadFromSettingsKeys()
        {
            return new LdapConnectionSettings
            {
                Server = _settings.Get("LdapServer") ?? string.Empty,
                Port = ParsePort(_settings.Get("LdapPort"), ParseBool(_settings.Get("LdapUseSsl"))),
                UseSsl = ParseBool(_settings.Get("LdapUseSsl")),
                Username = _settings.Get("LdapUsername") ?? string.Empty,
                Password = DecryptPassword(_settings.Get("LdapPassword")),
                UserBaseDn = _settings.Get("LdapUserBaseDn") ?? string.Empty,
                GroupBaseDn = _settings.Get("LdapGroupBaseDn") ?? string.Empty
            };
        }

        private void SaveToSettingsKeys(LdapConnectionSettings settings)
        {
            _settings.Set("LdapServer", settings.Server?.Trim() ?? string.Empty);
            _settings.Set("LdapPort", settings.Port.ToString(CultureInfo.InvariantCulture));
            _settings.Set("LdapUseSsl", settings.UseSsl ? "true" : "false");
            _settings.Set("LdapUsername", settings.Username?.Trim() ?? string.Empty);
            _settings.Set("LdapUserBaseDn", settings.UserBaseDn?.Trim() ?? string.Empty);
            _settings.Set("LdapGroupBaseDn", settings.GroupBaseDn?.Trim() ?? string.Empty);
            // LdapDomain is written as empty on every save, matching ApplyValues.
            _settings.Set("LdapDomain", string.Empty);

            // As on the database path, a blank password leaves the stored LdapPassword untouched.
            if (!string.IsNullOrWhiteSpace(settings.Password))
            {
                _settings.Set("LdapPassword", _crypto.Encrypt(settings.Password));
            }
        }

        private void ApplyToLiveOptions(LdapConnectionSettings loaded)
        {
            // The options accessor may be unregistered. If it is, or if its value has no Ldap
            // section, nothing changes, because only an existing Ldap object is updated in place.
            var optionsAccessor = _services.GetService<IOptions<AdSyncOptions>>();
            if (optionsAccessor?.Value?.Connection?.Ldap != null)
            {
                ApplyValues(optionsAccessor.Value.Connection.Ldap, loaded);
                optionsAccessor.Value.Connection.Type = AdConnectionType.Ldap;
            }
        }

        /// <summary>
        /// Overwrites every LDAP field on the target with the loaded values, including the
        /// decrypted password, and clears Domain.
        /// </summary>
        private static void ApplyValues(LdapConnectionOptions ldap, LdapConnectionSettings loaded)
        {
            ldap.Server = loaded.Server ?? string.Empty;
            ldap.Port = loaded.Port;
            ldap.UseSsl = loaded.UseSsl;
            ldap.Domain = string.Empty;
            ldap.Username = loaded.Username ?? string.Empty;
            ldap.Password = loaded.Password ?? string.Empty;
            ldap.UserBaseDn = loaded.UserBaseDn ?? string.Empty;
            ldap.GroupBaseDn = loaded.GroupBaseDn ?? string.Empty;
        }

        private string DecryptPassword(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return string.Empty;

            // Decrypt returns an empty string when it fails, so a password that cannot be
            // decrypted loads as empty.
            return _crypto.Decrypt(encrypted) ?? string.Empty;
        }

        private string DecryptAdSettingsPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return string.Empty;

            var decrypted = _crypto.Decrypt(stored);
            // Unlike DecryptPassword, a value that decrypts to nothing is returned as stored. For
            // example, a plain-text password in the record still loads.
            return string.IsNullOrEmpty(decrypted) ? stored : decrypted;
        }

        private static bool ParseBool(string value)
        {
            // Only "true" in any case, or "1", counts as true; null, empty, "yes" and anything
            // else are false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
        }

        private static int ParsePort(string value, bool fallbackUseSsl)
        {
            // Example: "0", "-5", "abc" or null with SSL off all give 389, while "10389" gives
            // 10389.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && port > 0)
                return port;

            return fallbackUseSsl ? 636 : 389;
        }
    }
}
