using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Application.Ports
{
    /// <summary>
    /// Build-time identity of the plugin (PluginConstants.Instance).
    /// </summary>
    public interface IPluginProfile
    {
        PluginEdition Edition { get; }
        string PluginName { get; }
        string PluginPrefix { get; }
        string PluginSlug { get; }
        string PluginAccessQueryParam { get; }
        string AdminConfigValue { get; }
        bool IsDbConnectionNeeded { get; }
        StorageType StorageType { get; }
        string ConfigFileRelativePath { get; }
        string PluginVersion { get; }
    }

    /// <summary>
    /// Name/value plugin settings. Get returns an empty string for a missing key.
    /// </summary>
    public interface ISettingsRepository
    {
        string Get(string key);
        void Set(string key, string value);
        bool Contains(string key);
    }

    /// <summary>
    /// Settings needed before the database is known (IsDbInitialized, ConnectionStringName).
    /// </summary>
    public interface IBootstrapConfigStore
    {
        string Get(string key);
        void Set(string key, string value);
    }

    public interface IPluginLogger
    {
        void LogDebug(string message);
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message, Exception exception = null);
    }

    public interface IConfigCryptoService
    {
        string Encrypt(string data);
        string Decrypt(string encryptedData, string explicitEncryptionKey = "");
        string GenerateEncryptionKey();
    }

    /// <summary>
    /// The plugin admin signed in to this browser session.
    /// </summary>
    public interface ISessionAdminContext
    {
        bool IsAuthenticated { get; }
        string AdminEmail { get; }
        void SetAdminEmail(string email);
        void SignOut();
    }

    public interface IConnectionStringService
    {
        IReadOnlyDictionary<string, string> GetAvailableConnectionStrings();
        bool TestConnection(string connectionStringName);
        void SaveSelectedConnectionString(string connectionStringName);
    }

    public interface ISettingsSeedService
    {
        void SeedDefaultsIfMissing();
    }

    public interface IHttpClientService
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default);
    }

    public interface IMacAddressHelper
    {
        string GetMacAddress();
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        bool VerifyHashedPassword(string hashedPassword, string password);
    }

    /// <summary>
    /// Toasts queued during a request and shown by the next page that drains them.
    /// </summary>
    public interface IUiNotificationQueue
    {
        void Enqueue(UiNotificationType type, string message, string title, int durationMs);

        /// <summary>
        /// Returns the queued notifications in order and empties the queue.
        /// </summary>
        IReadOnlyList<UiNotification> Drain();
    }

    public interface ITroubleshootService
    {
        TroubleshootPageModel GetPageModel();
        void SetLogLevelEnabled(string settingKey, bool enabled);
        MOResult ClearLogs();
    }

    public interface IPluginAdminNotificationService
    {
        IReadOnlyList<PluginAdminNotification> GetActiveNotifications();
    }

    public interface IPluginJobScheduler
    {
        Task InitializeSchedulingAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Admin sign-in by one route (online or offline) of the paid edition.
    /// </summary>
    public interface IAdminLoginChannel
    {
        bool CanHandle(bool hasSavedCredentials, bool hasInternet);
        Task<MOResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Account and licence details of the account setup page.
    /// </summary>
    public interface IAccountSetupService
    {
        Task<AccountSetupDetails> GetDetails();
        Task DeactivateLicenseAsync(CancellationToken cancellationToken = default);
        void ChangeAccount();
        Task<MOResult> FetchLicenseAsync(string password, CancellationToken cancellationToken = default);
    }
}
