/*
 * Holds the plugin's fixed settings in one static class: build edition, names, storage choice,
 * query and session keys, error codes, notification titles and the text of license and update
 * emails. The private profile class re-exposes a subset of these constants through IPluginProfile,
 * and Instance is the one object of it handed out, so code that takes that profile sees the same
 * values as code that reads the constants. Email subjects and bodies are built by string
 * concatenation from the plugin name and, for updates, a version string.
 */
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA
{
    public static class PluginConstants
    {
        /// <summary>
        /// True only for Premium or Enterprise; with Edition set to Trial as it is here, this
        /// evaluates to false.
        /// </summary>
        public static bool IsPaidEdition => Edition == PluginEdition.Premium || Edition == PluginEdition.Enterprise;

        public static string ExpiringSoonNotificationTitle => "License Expiring Soon";
        public static string GracePeriodNotificationTitle => "License Grace Period";
        public static string ExpiredNotificationTitle => "License Expired";
        public static string UpdateAvailableNotificationTitle => "Update Available";

        /// <summary>
        /// Each email helper concatenates its arguments into fixed text, e.g.
        /// ExpiringSoonEmailSubject("X") gives "[Important] X License Expiring Soon"; a null name
        /// concatenates as an empty string.
        /// </summary>
        public static string ExpiringSoonEmailSubject(string pluginName) =>
            "[Important] " + pluginName + " License Expiring Soon";
        /// <summary>
        /// The 15-day figure is part of the literal text; no day count is passed in.
        /// </summary>
        public static string ExpiringSoonEmailBody(string pluginName) =>
            "Your " + pluginName + " license is going to expire in 15 days. Renew the subscription to avoid service interruption.";
        public static string GracePeriodEmailSubject(string pluginName) =>
            "[Warning] " + pluginName + " License is running on Grace Period";
        public static string GracePeriodEmailBody(string pluginName) =>
            "Warning: Your " + pluginName + " license has expired and is running on grace period. Renew your subscription immediately to restore full service.";
        public static string ExpiredEmailSubject(string pluginName) =>
            "[Important] " + pluginName + " License has expired";
        public static string ExpiredEmailBody(string pluginName) =>
            "Warning: Your " + pluginName + " license has expired, and the service for your website has stopped. Renew your subscription immediately to restore functionality.";
        public static string UpdateAvailableEmailSubject(string pluginName, string newVersion) =>
            "[Important] " + pluginName + " new update available [v" + newVersion + "]";
        public static string UpdateAvailableEmailBody(string pluginName, string newVersion) =>
            "A new version of the current plugin [v" + newVersion + "] is available. Download it from the melroNix portal and update it.";

        /// <summary>
        /// Each property forwards to the constant of the same name on every read; the class holds
        /// no state, so one shared instance serves all callers.
        /// </summary>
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

        /// <summary>
        /// The shared profile object; because the members it reads are compile-time constants, it
        /// reports the same values whatever the static initialisation order.
        /// </summary>
        public static readonly IPluginProfile Instance = new PluginConstantsProfile();

        public const string PluginName = "melroNix Kentico MFA";
        public const string PluginPrefix = "MFA";

        /// <summary>Set per build: <see cref="PluginEdition.Trial"/> or <see cref="PluginEdition.Premium"/>.</summary>
        public const PluginEdition Edition = PluginEdition.Trial;

        /// <summary>Database when <see cref="IsDbConnectionNeeded"/> is <c>true</c>; otherwise file-based.</summary>
        public const StorageType StorageType = StorageType.Database;

        /// <summary>
        /// PluginAccessQueryParam and AdminConfigValue spell out the query pair that PluginSlug
        /// below repeats literally as "/?mfaaction=config"; changing one of them does not update
        /// the slug.
        /// </summary>
        public const string PluginAccessQueryParam = "mfaaction";
        public const string AdminConfigValue = "config";
        /// <summary>
        /// Surfaced as the profile's IsDbConnectionNeeded: OnboardingGate sends anonymous visitors
        /// to the database selection page while a profile reports true and the bootstrap store
        /// lacks IsDbInitialized "true", and PluginUiContext passes the flag on to pages.
        /// </summary>
        public const bool IsDbConnectionNeeded = true;
        public const int DefaultSiteId = 0;
        public const string ConfigFileRelativePath = "~/melronix.kentico.mfa.config";
        public const string PluginVersion = "3.0.0";
        public const string PluginPlanName = "asp_net_saml_module_enterprise_plan";
        public const string PluginPlanType = "ASP_NET_SAML_20_MODULE_ENTERPRISE";
        public const string PluginSlug = "/?mfaaction=config";
        public const string SupportGroupEmail = "support@vendor.example";

        public const string HttpContextScopeItemKey = "melroNix.Kentico.MFA.Scope";

        // ─── Notifications / licence emails (mail from) ──────────────────────────
        public const string NotificationFromEmailAddress = "no-reply@vendor.example";
        public const string NotificationFromName = "Telnevo Inc";

        public const string GoogleAuthenticatorKey = "Google Authenticator";
        public const string MicrosoftAuthenticatorKey = "Microsoft Authenticator";
        public const string OtpOverEmailKey = "OTP over Email";
        public const string OtpOverSmsKey = "OTP over SMS";
        public const int TfaRateLimitMaxAttempts = 5;
        public const int TfaRateLimitWindowSeconds = 60;

        // ─── Web flow (2FA invoke / error query contracts, session keys) ─────────
        public const string InvokeMfaQueryParam = "invokeMFA";
        public const string MfaVerifiedQueryParam = "mfaverified";
        /// <summary>
        /// Literal form of MfaVerifiedQueryParam set to true, as a relative query string.
        /// </summary>
        public const string DefaultPostMfaEndpoint = "?mfaverified=true";
        /// <summary>
        /// Query key under which TfaErrorRedirectBuilder puts one of the MoError codes below;
        /// MoErrorUnknown is its fallback for a blank code.
        /// </summary>
        public const string MoErrorQueryParam = "moerror";
        public const string IsTfaVerifiedSessionKey = "IsTFAVerified";
        public const string IsAdminSessionKey = "isAdmin";
        public const string KenticoReturnUrlSessionKey = "KenticoReturnUrl";
        public const string MoErrorLicenseFailed = "LCF_FAILED";
        public const string MoErrorUsernameNotFound = "username_not_found";
        public const string MoErrorTfaDisabled = "tfa_disabled";
        public const string MoErrorUnknown = "unknown";
    }
}
