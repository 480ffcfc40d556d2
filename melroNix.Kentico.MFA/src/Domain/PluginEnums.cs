namespace melroNix.Kentico.MFA.Domain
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
    /// Admin: a method is set up from the dashboard. EndUserConfig: a user enrols a method.
    /// EndUserValidation: a user proves the second factor at sign-in.
    /// </summary>
    public enum TfaValidationFlow
    {
        Admin,
        EndUserConfig,
        EndUserValidation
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
