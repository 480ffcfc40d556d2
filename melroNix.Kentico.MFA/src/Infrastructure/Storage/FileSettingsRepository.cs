/*
 * Keeps settings in the appSettings section of a standalone XML config file, opened through
 * System.Configuration's mapped exe configuration. Every call reopens the file, so nothing is
 * cached. Get and Set create the file and its directory when absent, while Contains only looks and
 * reports false for a missing file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Storage
{
    /// <summary>
    /// File storage backed by the plugin's local appSettings config file. Used in File storage mode and as
    /// the bootstrap store for database mode.
    /// </summary>
    public sealed class FileSettingsRepository : ISettingsRepository, IBootstrapConfigStore
    {
        private readonly string _configPath;

        public FileSettingsRepository(IPluginProfile profile)
        {
            _configPath = ResolveConfigPath(profile.ConfigFileRelativePath);
        }

        public FileSettingsRepository(string configPath)
        {
            // The given path is used as is, with no mapping.
            _configPath = configPath;
        }

        public string Get(string key)
        {
            var appSettings = OpenAppSettings(createIfMissing: true, out var config);
            // Reading an unknown key adds it with an empty value and saves the file, so after any
            // Get, Contains is true for that key even though its value is empty.
            if (!appSettings.Settings.AllKeys.Contains(key))
            {
                appSettings.Settings.Add(key, string.Empty);
                Save(config);
            }

            return appSettings.Settings[key]?.Value ?? string.Empty;
        }

        public void Set(string key, string value)
        {
            var appSettings = OpenAppSettings(createIfMissing: true, out var config);
            if (!appSettings.Settings.AllKeys.Contains(key))
            {
                appSettings.Settings.Add(key, value ?? string.Empty);
            }
            else
            {
                appSettings.Settings[key].Value = value ?? string.Empty;
            }

            Save(config);
        }

        public bool Contains(string key)
        {
            var appSettings = OpenAppSettings(createIfMissing: false, out _);
            return appSettings != null && appSettings.Settings.AllKeys.Contains(key);
        }

        private AppSettingsSection OpenAppSettings(bool createIfMissing, out System.Configuration.Configuration config)
        {
            config = null;
            // When createIfMissing is false and the file is absent, both the section and the
            // config come back null.
            if (!File.Exists(_configPath))
            {
                if (!createIfMissing)
                {
                    return null;
                }

                EnsureConfigFileExists();
            }

            var map = new ExeConfigurationFileMap { ExeConfigFilename = _configPath };
            config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            return config.GetSection("appSettings") as AppSettingsSection;
        }

        /// <summary>
        /// Saves the configuration the section was opened from. Mono has no
        /// ConfigurationElement.CurrentConfiguration, so the caller hands it in.
        /// </summary>
        private void Save(System.Configuration.Configuration config)
        {
            config.Save();
        }

        private void EnsureConfigFileExists()
        {
            var dir = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The minimal document holds an empty appSettings section, so the section lookup that
            // follows finds it.
            File.WriteAllText(_configPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
        }

        private static string ResolveConfigPath(string relativePath)
        {
            var context = HttpContext.Current;
            if (context != null)
            {
                return context.Server.MapPath(relativePath);
            }

            // Outside a request, leading tildes and slashes are stripped and the rest is joined to
            // the AppDomain base directory, so "~/App_Data/mfa.config" becomes App_Data\mfa.config
            // under that directory on Windows.
            var trimmed = relativePath.TrimStart('~', '/');
            var combined = trimmed.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, combined);
        }
    }
}
