/*
 * Builds the list of notices shown to plugin admins from the edition, the stored licence value and
 * the update settings. For Trial it takes the trial expiry from the licence and adds an expired
 * notice only once that date has passed. For Premium and Enterprise it maps the paid expiry to a
 * single most severe phase, giving at most one licence notice, and adds an update notice when the
 * update flag is set. Each call builds new notices from current settings and the current UTC date,
 * and nothing is stored.
 */
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using System;
using System.Collections.Generic;
using CronUtils = melroNix.Kentico.MFA.Infrastructure.Utils.CronUtils;
using PluginUtils = melroNix.Kentico.MFA.Infrastructure.Utils.PluginUtils;
using LicenseKeyHelper = melroNix.Kentico.MFA.Infrastructure.Security.LicenseKeyHelper;

namespace melroNix.Kentico.MFA.Application.Services
{
    public sealed class PluginAdminNotificationService : IPluginAdminNotificationService
    {
        private readonly IPluginProfile _profile;
        private readonly ISettingsRepository _settings;
        private readonly IConfigCryptoService _crypto;

        public PluginAdminNotificationService(
            IPluginProfile profile,
            ISettingsRepository settings,
            IConfigCryptoService crypto)
        {
            _profile = profile;
            _settings = settings;
            _crypto = crypto;
        }

        /// <summary>
        /// Trial gets only the trial expiry notice. Premium and Enterprise get licence and update
        /// notices. Any other edition gets an empty list.
        /// </summary>
        public IReadOnlyList<PluginAdminNotification> GetActiveNotifications()
        {
            // A new list is built on every call, so each caller gets its own list.
            var notifications = new List<PluginAdminNotification>();

            if (_profile.Edition == PluginEdition.Trial)
            {
                AddTrialNotifications(notifications);
                return notifications;
            }

            if (_profile.Edition == PluginEdition.Premium || _profile.Edition == PluginEdition.Enterprise)
            {
                AddPaidNotifications(notifications);
            }

            return notifications;
        }

        private void AddTrialNotifications(List<PluginAdminNotification> notifications)
        {
            // The licence value stored under sml_lk is read here; when it is missing, no trial
            // notice is added.
            var encLicense = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(encLicense))
            {
                return;
            }

            // An expiry that cannot be parsed adds no notice, so a bad licence value produces no
            // message here.
            if (!PluginUtils.TryParseLicenseExpiryDate(LicenseKeyHelper.GetTrialLicenseExpiry(_crypto, encLicense),
                    out var expiry))
            {
                return;
            }

            // The expiry is compared with today's UTC date with the time part dropped; a trial
            // gets a notice only after it has expired, not while it is about to expire.
            if (!CronUtils.IsTrialLicenseExpired(expiry, DateTime.UtcNow.Date))
            {
                return;
            }

            notifications.Add(CreateNotification(
                PluginAdminNotificationType.LicenseExpired,
                PluginConstants.ExpiredNotificationTitle,
                PluginConstants.ExpiredEmailBody(_profile.PluginName),
                "x-circle"));
        }

        private void AddPaidNotifications(List<PluginAdminNotification> notifications)
        {
            var encLicense = _settings.Get("sml_lk");
            // The licence notice and the update notice are decided separately, so a paid edition
            // can get neither, one, or both.
            if (!string.IsNullOrEmpty(encLicense) &&
                PluginUtils.TryParseLicenseExpiryDate(
                    LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, encLicense), out var expiry))
            {
                AddPaidLicenseNotification(notifications, expiry);
            }

            // The update flag counts only when it equals "true" in any case; the stored new
            // version is passed on into the message as it is.
            if (string.Equals(_settings.Get("IsUpdateAvailable"), "true",
                    StringComparison.OrdinalIgnoreCase))
            {
                var newVersion = _settings.Get("NewPluginVersion");
                notifications.Add(CreateNotification(
                    PluginAdminNotificationType.UpdateAvailable,
                    PluginConstants.UpdateAvailableNotificationTitle,
                    PluginConstants.UpdateAvailableEmailBody(_profile.PluginName, newVersion),
                    "download"));
            }
        }

        private void AddPaidLicenseNotification(List<PluginAdminNotification> notifications, DateTime expiry)
        {
            var today = DateTime.UtcNow.Date;
            // The helper returns one phase, so at most one licence notice is added; any phase not
            // listed in the switch adds nothing.
            var phase = CronUtils.GetMostSeverePaidLicensePhase(expiry, today);
            switch (phase)
            {
                case LicenseNotificationPhase.Expired:
                    notifications.Add(CreateNotification(
                        PluginAdminNotificationType.LicenseExpired,
                        PluginConstants.ExpiredNotificationTitle,
                        PluginConstants.ExpiredEmailBody(_profile.PluginName),
                        "x-circle"));
                    break;
                case LicenseNotificationPhase.GracePeriod:
                    notifications.Add(CreateNotification(
                        PluginAdminNotificationType.LicenseGracePeriod,
                        PluginConstants.GracePeriodNotificationTitle,
                        PluginConstants.GracePeriodEmailBody(_profile.PluginName),
                        "alert-circle"));
                    break;
                case LicenseNotificationPhase.ExpiringSoon:
                    notifications.Add(CreateNotification(
                        PluginAdminNotificationType.LicenseExpiringSoon,
                        PluginConstants.ExpiringSoonNotificationTitle,
                        PluginConstants.ExpiringSoonEmailBody(_profile.PluginName),
                        "clock"));
                    break;
            }
        }

        private static PluginAdminNotification CreateNotification(
            PluginAdminNotificationType type,
            string title,
            string message,
            string icon)
        {
            return new PluginAdminNotification
            {
                Type = type,
                Title = title,
                Message = message,
                Icon = icon
            };
        }
    }
}
