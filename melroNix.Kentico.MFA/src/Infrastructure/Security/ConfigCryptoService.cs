/*
 * Wraps a process-wide encryption service singleton for settings values. The first instance
 * constructed sets the installation key once per process. After that, Encrypt and Decrypt use the
 * EncryptionKey setting, read fresh on each call, or an explicit key passed to Decrypt. Any
 * failure is logged and returned as an empty string, so callers get the same result for empty
 * input as for an error.
 */
using System;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Security
{
    public sealed class ConfigCryptoService : IConfigCryptoService
    {
        private const string InstallationKey = "INSTALLATION_KEY_PLACEHOLDER";
        /// <summary>
        /// Static, so one flag covers every instance in the AppDomain; volatile, so the unlocked
        /// read in EnsureInitialized sees a write made by another thread.
        /// </summary>
        private static volatile bool _encryptionServiceConfigured;
        private static readonly object EncryptionConfigLock = new object();
        private readonly ISettingsRepository _settings;
        private readonly IPluginLogger _logger;

        public ConfigCryptoService(ISettingsRepository settings, IPluginLogger logger)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            EnsureInitialized();
        }

        public string Encrypt(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    return string.Empty;
                }

                // A null setting is passed as an empty key. The key is read on every call, so a
                // newly seeded or replaced key applies at once.
                return melroNix.Encryption.Service.EncryptionService.Instance.Encrypt(data, _settings.Get("EncryptionKey") ?? string.Empty);
            }
            catch (Exception e)
            {
                _logger.LogError("An error occurred while encrypting the given value.", e);
                return string.Empty;
            }
        }

        public string Decrypt(string encryptedData, string explicitEncryptionKey = "")
        {
            try
            {
                if (string.IsNullOrEmpty(encryptedData))
                {
                    return string.Empty;
                }

                // A non-empty explicit key takes a separate static-key decryption path and ignores
                // the stored setting.
                if (!string.IsNullOrEmpty(explicitEncryptionKey))
                {
                    return melroNix.Encryption.Service.EncryptionService.Instance.DecryptWithStaticAesKey(encryptedData, explicitEncryptionKey);
                }

                return melroNix.Encryption.Service.EncryptionService.Instance.Decrypt(encryptedData, _settings.Get("EncryptionKey") ?? string.Empty);
            }
            catch (Exception e)
            {
                _logger.LogError("An error occurred while decrypting the given value.", e);
                return string.Empty;
            }
        }

        public string GenerateEncryptionKey()
        {
            EnsureInitialized();

            return melroNix.Encryption.Service.EncryptionService.Instance.GenerateEncryptionKey();
        }

        private static void EnsureInitialized()
        {
            if (_encryptionServiceConfigured)
            {
                return;
            }

            lock (EncryptionConfigLock)
            {
                if (_encryptionServiceConfigured)
                {
                    return;
                }

                // The installation key is set before the flag is raised, so a thread that sees the
                // flag true never uses an unconfigured service. If this call throws, the flag
                // stays false and the next call retries.
                melroNix.Encryption.Service.EncryptionService.Instance.SetInstallationKey(InstallationKey);
                _encryptionServiceConfigured = true;
            }
        }
    }
}
