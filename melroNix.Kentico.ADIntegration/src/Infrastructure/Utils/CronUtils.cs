using System;
using System.Web;
using System.Web.Script.Serialization;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Utils
{
    /// <summary>
    /// Licence expiry rules shared by the gate, the admin notices and the scheduled licence jobs,
    /// and the stored state of the licence e-mails. All dates are compared as calendar days: pass
    /// today's UTC date. A licence is valid through its expiry day; a paid licence then runs
    /// GracePeriodDays more days before it counts as expired. It is expiring soon within
    /// ExpiringSoonDays before its expiry day, the "15 days" of the expiring-soon e-mail.
    /// </summary>
    public static class CronUtils
    {
        public const int ExpiringSoonDays = 15;
        public const int GracePeriodDays = 15;

        private const string NotificationStateKey = "LicenseNotificationState";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// A trial has no grace period: it is expired from the day after its expiry day.
        /// </summary>
        public static bool IsTrialLicenseExpired(DateTime expiry, DateTime today)
        {
            return today.Date > expiry.Date;
        }

        /// <summary>
        /// Expired once the grace period after the expiry day is over.
        /// </summary>
        public static bool IsLicenseExpired(DateTime expiry, DateTime today)
        {
            return today.Date > expiry.Date.AddDays(GracePeriodDays);
        }

        /// <summary>
        /// From the day after the expiry day through the last day of the grace period.
        /// </summary>
        public static bool IsLicenseGracePeriod(DateTime expiry, DateTime today)
        {
            return today.Date > expiry.Date && !IsLicenseExpired(expiry, today);
        }

        /// <summary>
        /// The last ExpiringSoonDays days before the expiry day, and the expiry day itself.
        /// </summary>
        public static bool IsLicenseExpiringSoon(DateTime expiry, DateTime today)
        {
            return today.Date <= expiry.Date && today.Date >= expiry.Date.AddDays(-ExpiringSoonDays);
        }

        public static LicenseNotificationPhase GetMostSeverePaidLicensePhase(DateTime expiry, DateTime today)
        {
            if (IsLicenseExpired(expiry, today))
            {
                return LicenseNotificationPhase.Expired;
            }

            if (IsLicenseGracePeriod(expiry, today))
            {
                return LicenseNotificationPhase.GracePeriod;
            }

            return IsLicenseExpiringSoon(expiry, today) ? LicenseNotificationPhase.ExpiringSoon : LicenseNotificationPhase.None;
        }

        /// <summary>
        /// True while the licence is in none of the notice phases, as after a renewal, so the next
        /// approach to expiry sends its e-mails again.
        /// </summary>
        public static bool ShouldResetLicenseNotificationFlags(DateTime expiry, DateTime today)
        {
            return GetMostSeverePaidLicensePhase(expiry, today) == LicenseNotificationPhase.None;
        }

        /// <summary>
        /// A missing or unreadable stored state reads as nothing sent.
        /// </summary>
        public static LicenseNotificationEmailState LoadLicenseNotificationEmailState(IConfigCryptoService crypto, ISettingsRepository settings)
        {
            try
            {
                var json = LicenseKeyHelper.TryDecrypt(crypto, settings.Get(NotificationStateKey));
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return Serializer.Deserialize<LicenseNotificationEmailState>(json) ?? new LicenseNotificationEmailState();
                }
            }
            catch (Exception)
            {
                // An unreadable state is replaced by a fresh one on the next save.
            }

            return new LicenseNotificationEmailState();
        }

        public static void SaveLicenseNotificationEmailState(IConfigCryptoService crypto, ISettingsRepository settings, LicenseNotificationEmailState state)
        {
            settings.Set(NotificationStateKey, crypto.Encrypt(Serializer.Serialize(state ?? new LicenseNotificationEmailState())));
        }

        public static void ResetLicenseNotificationEmailState(IConfigCryptoService crypto, ISettingsRepository settings)
        {
            SaveLicenseNotificationEmailState(crypto, settings, new LicenseNotificationEmailState());
        }

        /// <summary>
        /// The domain stored in the licence; else the first site address the module recorded
        /// ("moduleAccessedUrl"), since a scheduled job runs outside any request; else the current
        /// base URL.
        /// </summary>
        public static string ResolveLicenseDomain(IConfigCryptoService crypto, ISettingsRepository settings, string storedLicense)
        {
            var domain = LicenseKeyHelper.GetDomain(crypto, storedLicense);
            if (string.IsNullOrWhiteSpace(domain))
            {
                domain = settings.Get("moduleAccessedUrl");
            }

            return string.IsNullOrWhiteSpace(domain) ? PluginUtils.GetBaseUrl() : domain;
        }

        /// <summary>
        /// A plain HTML mail body: the plugin name as heading over the message, both HTML-encoded.
        /// </summary>
        public static string BuildAdminEmailHtml(string pluginName, string bodyContent)
        {
            return "<html><body style=\"font-family:Arial,sans-serif;\">"
                + "<h2>" + HttpUtility.HtmlEncode(pluginName ?? string.Empty) + "</h2>"
                + "<p>" + HttpUtility.HtmlEncode(bodyContent ?? string.Empty) + "</p>"
                + "</body></html>";
        }
    }
}
