using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Application.Dto
{
    public sealed class TroubleshootPageModel
    {
        public bool DebugLogsEnabled { get; set; }
        public bool InfoLogsEnabled { get; set; }
        public bool WarningLogsEnabled { get; set; }
        public bool ErrorLogsEnabled { get; set; }
        public bool IsLogDirectoryWritable { get; set; }
        public bool LogFileExists { get; set; }
        public string SupportEmail { get; set; }
    }

    /// <summary>
    /// Body of the trial registration call. It is serialized as is, so the property names are the
    /// names the registration API receives.
    /// </summary>
    public sealed class TrialRegistrationRequest
    {
        public string CustomerEmail { get; set; }
        public string Password { get; set; }
        public string CustomerIp { get; set; }
        public string PluginName { get; set; }
        public string InstallationDate { get; set; }
        public string TrialExpiryDate { get; set; }
        public string RuntimeVersion { get; set; }
        public string ApplicationDomain { get; set; }
        public string PhoneNumber { get; set; }
        public string LicenseKey { get; set; }
    }

    /// <summary>
    /// One toast for the admin pages; DurationMs is how long it stays.
    /// </summary>
    public sealed class UiNotification
    {
        public UiNotificationType Type { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
        public int DurationMs { get; set; }
    }
}
