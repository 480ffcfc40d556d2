/*
 * Keeps key/value settings in the appSettings section of an XML config file. The path is either
 * resolved from a site-relative path or given directly. Each Get, Set and Contains reopens the
 * file through ConfigurationManager, so nothing is cached. Get and Set create the file when it is
 * absent and save the whole configuration after changing it. The same class serves as both the
 * settings store and the bootstrap store.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Storage
{
    /// <summary>
    /// Config-file-based settings stored in the appSettings section.
    /// Uses <see cref="ConfigurationManager.OpenMappedExeConfiguration"/> on the resolved config file.
    /// </summary>
    public sealed class FileSettingsRepository : ISettingsRepository, IBootstrapConfigStore
    {
        private readonly string _configPath;

        /// <param name="profile">Profile whose config file path is resolved against the site root.</param>
        public FileSettingsRepository(IPluginProfile profile)
        {
            _configPath = ResolveConfigPath(profile.ConfigFileRelativePath);
        }

        public FileSettingsRepository(string configPath)
        {
            _configPath = configPath;
        }

        public string Get(string key)
        {
            // Reading an absent key adds it with an empty value and saves the file, so after a
            // Get, Contains returns true for that key.
            var appSettings = OpenAppSettings(createIfMissing: true, out var config);
            if (!appSettings.Settings.AllKeys.Contains(key))
            {
                appSettings.Settings.Add(key, string.Empty);
                Save(config);
            }

            // Both missing and empty values come back as an empty string, never null.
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
            // createIfMissing is false, so checking a key never creates the file; a missing file
            // gives false.
            var appSettings = OpenAppSettings(createIfMissing: false, out _);
            return appSettings != null &&
                   appSettings.Settings.AllKeys.Contains(key);
        }

        private AppSettingsSection OpenAppSettings(bool createIfMissing, out System.Configuration.Configuration config)
        {
            config = null;
            if (!File.Exists(_configPath))
            {
                if (!createIfMissing)
                {
                    return null;
                }

                EnsureConfigFileExists();
            }

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = _configPath };
            config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // A file created by EnsureConfigFileExists always has an empty appSettings section, so
            // the cast finds one there.
            return config.GetSection("appSettings") as AppSettingsSection;
        }

        private void Save(System.Configuration.Configuration config)
        {
            // Saves the whole configuration the section came from, so the key's entry is written
            // to the same mapped file that was opened. Mono has no
            // ConfigurationElement.CurrentConfiguration, so the caller hands it in.
            config.Save();
        }

        private void EnsureConfigFileExists()
        {
            var directory = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writes a minimal configuration with an empty appSettings section; this is reached
            // only when the file does not exist.
            File.WriteAllText(_configPath,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
        }

        private static string ResolveConfigPath(string relativePath)
        {
            // Inside a request, MapPath resolves "~/"-style paths against the site root. Outside a
            // request, leading '~' and '/' characters are stripped and the rest is joined to the
            // app domain's base directory. Example: "~/App_Data/x.config" becomes
            // BaseDirectory\App_Data\x.config on Windows.
            var context = HttpContext.Current;
            if (context != null)
            {
                return context.Server.MapPath(relativePath);
            }

            var relative = relativePath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative);
        }
    }
}
