/*
 * Wraps the process-wide EncryptionService singleton so that settings values are encrypted and
 * decrypted with the stored EncryptionKey setting. It also sets the singleton's installation key
 * once per process before first use. The constructor and GenerateEncryptionKey both run
 * EnsureInitialized, so by the time a caller can use an instance, the shared service is already
 * configured. Encrypt and Decrypt log any exception and return an empty string, so a failure looks
 * the same to callers as empty input.
 */
using System;
using System.Configuration;
using melroNix.Encryption.Service;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Security
{
    /// <summary>
    /// Field encryption and key material for persisted plugin settings.
    /// </summary>
    public sealed class ConfigCryptoService : IConfigCryptoService
    {
        /// <summary>
        /// Guards the one-time installation-key setup, which is shared by every instance in the
        /// process.
        /// </summary>
        private static readonly object EncryptionConfigLock = new object();

        private const string FallbackInstallationKey = "YOUR_FALLBACK_INSTALLATION_KEY";

        /// <summary>
        /// Volatile, so the unlocked first check in EnsureInitialized sees a true that another
        /// thread wrote inside the lock.
        /// </summary>
        private static volatile bool _encryptionServiceConfigured;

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

                // A missing EncryptionKey setting is passed as an empty string rather than null.
                return EncryptionService.Instance.Encrypt(data, _settings.Get("EncryptionKey") ?? string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred while encrypting the given value.", ex);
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

                // A caller-supplied key takes the DecryptWithStaticAesKey path and ignores the
                // stored EncryptionKey entirely.
                if (!string.IsNullOrEmpty(explicitEncryptionKey))
                {
                    return EncryptionService.Instance.DecryptWithStaticAesKey(encryptedData, explicitEncryptionKey);
                }

                return EncryptionService.Instance.Decrypt(encryptedData, _settings.Get("EncryptionKey") ?? string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred while decrypting the given value.", ex);
                return string.Empty;
            }
        }

        public string GenerateEncryptionKey()
        {
            // The constructor already ran this, so after the first setup it returns at the
            // unlocked check without taking the lock.
            EnsureInitialized();
            return EncryptionService.Instance.GenerateEncryptionKey();
        }

        private static void EnsureInitialized()
        {
            if (_encryptionServiceConfigured)
            {
                return;
            }

            lock (EncryptionConfigLock)
            {
                // Two threads can both pass the first check, so the check is repeated inside the
                // lock and only the first thread in sets the key.
                if (_encryptionServiceConfigured)
                {
                    return;
                }

                var installationKey = ConfigurationManager.AppSettings["CMSApplicationGuid"];
                if (string.IsNullOrWhiteSpace(installationKey))
                {
                    installationKey = FallbackInstallationKey;
                }

                EncryptionService.Instance.SetInstallationKey(installationKey.Trim());
                // The flag is set only after SetInstallationKey returns, so if that call throws,
                // the next caller tries the setup again.
                _encryptionServiceConfigured = true;
            }
        }
    }
}
