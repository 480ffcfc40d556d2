namespace melroNix.Kentico.ADIntegration.Domain
{
    /// <summary>
    /// The build's edition. Premium and Enterprise are the paid editions (PluginConstants.IsPaidEdition).
    /// </summary>
    public enum PluginEdition
    {
        Trial,
        Premium,
        Enterprise
    }

    /// <summary>
    /// Where the plugin keeps its settings: the database (connection picked during onboarding) or
    /// the plugin's config file.
    /// </summary>
    public enum StorageType
    {
        Database,
        File
    }

    public enum UiNotificationType
    {
        Success,
        Error,
        Warning,
        Danger
    }

    public enum PluginAdminNotificationType
    {
        LicenseExpiringSoon,
        LicenseGracePeriod,
        LicenseExpired,
        UpdateAvailable
    }

    /// <summary>
    /// Phases of a paid licence around its expiry, from least to most severe.
    /// </summary>
    public enum LicenseNotificationPhase
    {
        None,
        ExpiringSoon,
        GracePeriod,
        Expired
    }
}
