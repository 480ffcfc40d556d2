/*
 * Fixed settings for one build of the plugin: its edition, names, routing query values, config
 * file path, version, mail sender details and the texts of licence and update notifications.
 * Edition is a compile-time constant, so IsPaidEdition and every edition check that reads it are
 * decided by this one value. Instance wraps the same constants behind IPluginProfile, so code that
 * takes a profile sees exactly these values.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration;

public static class PluginConstants
{
    public const string PluginName = "melroNix Kentico AD Integration - Trial";
    public const string PluginPrefix = "AD";
    /// <summary>
    /// Set to Trial here, so IsPaidEdition is false and PluginJobScheduler returns without starting
    /// any jobs.
    /// </summary>
    public const PluginEdition Edition = PluginEdition.Trial;
    public const StorageType StorageType = Domain.StorageType.Database;
    public const string PluginAccessQueryParam = "adaction";
    public const string AdminConfigValue = "config";
    public const string AdLoginValue = "login";
    /// <summary>
    /// With this true, OnboardingGate.ResolveAnonymousEntryPoint sends anonymous visitors to the
    /// database selection page until the bootstrap store reports IsDbInitialized as "true".
    /// </summary>
    public const bool IsDbConnectionNeeded = true;
    public const string ConfigFileRelativePath = "~/melronix.kentico.ad.config";
    public const string PluginVersion = "1.0.5";

    public const string PluginPlanName = "asp_net_kentico_ad_module_trial_plan";
    public const string PluginPlanType = "ASP_NET_KENTICO_AD_MODULE_TRIAL";
    /// <summary>
    /// Written out as a literal rather than built from PluginAccessQueryParam and AdminConfigValue,
    /// so changing either of those does not change this slug.
    /// </summary>
    public const string PluginSlug = "/?adaction=config";
    public const string SupportGroupEmail = "support@plugin-vendor.example";
    public const string HttpContextScopeItemKey = "melroNix.Kentico.ADIntegration.Scope";

    public const string NotificationFromEmailAddress = "no-reply@plugin-vendor.example";
    public const string NotificationFromName = "Telnevo Inc";

    /// <summary>
    /// Only Premium and Enterprise count as paid; Trial and any other edition value give false.
    /// </summary>
    public static bool IsPaidEdition => Edition switch
    {
        PluginEdition.Premium => true,
        PluginEdition.Enterprise => true,
        _ => false
    };

    public static string ExpiringSoonNotificationTitle => "License Expiring Soon";
    public static string GracePeriodNotificationTitle => "License Grace Period";
    public static string ExpiredNotificationTitle => "License Expired";
    public static string UpdateAvailableNotificationTitle => "Update Available";

    /// <summary>
    /// Each subject and body helper only inserts its arguments into fixed text; for example
    /// ExpiringSoonEmailSubject("X") gives "[Important] X License Expiring Soon". The 15 days in
    /// the body is fixed text, not computed.
    /// </summary>
    public static string ExpiringSoonEmailSubject(string pluginName) => $"[Important] {pluginName} License Expiring Soon";
    public static string ExpiringSoonEmailBody(string pluginName) => $"Your {pluginName} license is going to expire in 15 days. Renew the subscription to avoid service interruption.";

    public static string GracePeriodEmailSubject(string pluginName) => $"[Warning] {pluginName} License is running on Grace Period";
    public static string GracePeriodEmailBody(string pluginName) => $"Warning: Your {pluginName} license has expired and is running on grace period. Renew your subscription immediately to restore full service.";

    public static string ExpiredEmailSubject(string pluginName) => $"[Important] {pluginName} License has expired";
    public static string ExpiredEmailBody(string pluginName) => $"Warning: Your {pluginName} license has expired, and the service for your website has stopped. Renew your subscription immediately to restore functionality.";

    public static string UpdateAvailableEmailSubject(string pluginName, string newVersion) => $"[Important] {pluginName} new update available [v{newVersion}]";
    public static string UpdateAvailableEmailBody(string pluginName, string newVersion) => $"A new version of the current plugin [v{newVersion}] is available. Download it from the melroNix portal and update it.";

    /// <summary>
    /// Single shared profile; its properties read the constants above on each access, so it carries
    /// no state of its own.
    /// </summary>
    public static readonly IPluginProfile Instance = new PluginConstantsProfile();

    private sealed class PluginConstantsProfile : IPluginProfile
    {
        public PluginEdition Edition => PluginConstants.Edition;
        public string PluginName => PluginConstants.PluginName;
        public string PluginPrefix => PluginConstants.PluginPrefix;
        public string PluginSlug => PluginConstants.PluginSlug;
        public string PluginAccessQueryParam => PluginConstants.PluginAccessQueryParam;
        public string AdminConfigValue => PluginConstants.AdminConfigValue;
        public bool IsDbConnectionNeeded => PluginConstants.IsDbConnectionNeeded;
        public StorageType StorageType => PluginConstants.StorageType;
        public string ConfigFileRelativePath => PluginConstants.ConfigFileRelativePath;
        public string PluginVersion => PluginConstants.PluginVersion;
    }
}
