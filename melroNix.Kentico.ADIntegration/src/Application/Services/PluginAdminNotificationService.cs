/*
 * Builds the list of admin notifications for the current plugin edition from stored settings.
 * GetActiveNotifications picks a branch by edition. Trial only checks whether its licence has
 * expired. Premium and enterprise map the paid licence expiry to the most severe phase, then add
 * an update notice when the settings flag one. In both branches the licence key is read from
 * settings, its expiry is extracted through the crypto service, parsed, and compared with today's
 * UTC date. Each call rebuilds the list from the current settings, so nothing is cached between
 * calls.
 */
using System;
using System.Collections.Generic;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Application.Services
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

        public IReadOnlyList<PluginAdminNotification> GetActiveNotifications()
        {
            var notifications = new List<PluginAdminNotification>();
            // An edition other than trial, premium or enterprise falls through both branches and
            // gets an empty list.
            if (_profile.Edition == PluginEdition.Trial)
                AddTrialNotifications(notifications);
            else if (_profile.Edition == PluginEdition.Premium ||
                     _profile.Edition == PluginEdition.Enterprise)
                AddPaidNotifications(notifications);
            return notifications;
        }

        private void AddTrialNotifications(List<PluginAdminNotification> notifications)
        {
            // With no stored key there is nothing to check, so a trial without a key shows no
            // notification.
            var licenceKey = _settings.Get("sml_lk");
            if (string.IsNullOrEmpty(licenceKey))
                return;

            var expiryDateString = LicenseKeyHelper.GetTrialLicenseExpiry(_crypto, licenceKey);
            // An expiry that cannot be parsed is treated as no information rather than as expired,
            // so no notice is shown.
            if (!PluginUtils.TryParseLicenseExpiryDate(expiryDateString, out var expiryDate))
                return;

            // Only the UTC date part is compared, so expiry is judged per calendar day and not by
            // time of day.
            var today = DateTime.UtcNow.Date;
            if (!CronUtils.IsTrialLicenseExpired(expiryDate, today))
                return;

            notifications.Add(CreateNotification(
                PluginAdminNotificationType.LicenseExpired,
                PluginConstants.ExpiredNotificationTitle,
                PluginConstants.ExpiredEmailBody(_profile.PluginName),
                "x-circle"));
        }

        private void AddPaidNotifications(List<PluginAdminNotification> notifications)
        {
            var licenceKey = _settings.Get("sml_lk");
            // A missing key or an unparsable expiry skips only the licence notice; the update
            // check below still runs.
            if (!string.IsNullOrEmpty(licenceKey))
            {
                var expiryDateString = LicenseKeyHelper.GetPaidLicenseExpiry(_crypto, licenceKey);
                if (PluginUtils.TryParseLicenseExpiryDate(expiryDateString, out var expiryDate))
                    AddPaidLicenseNotification(notifications, expiryDate);
            }

            // Only the text "true", in any letter case, counts; a missing setting or any other
            // value means no update notice.
            if (!string.Equals(_settings.Get("IsUpdateAvailable"), "true",
                    StringComparison.OrdinalIgnoreCase))
                return;

            // Passed to the message builder as read, even when the setting is absent.
            var newVersion = _settings.Get("NewPluginVersion");
            notifications.Add(CreateNotification(
                PluginAdminNotificationType.UpdateAvailable,
                PluginConstants.UpdateAvailableNotificationTitle,
                PluginConstants.UpdateAvailableEmailBody(_profile.PluginName, newVersion),
                "download"));
        }

        private void AddPaidLicenseNotification(List<PluginAdminNotification> notifications, DateTime expiry)
        {
            var today = DateTime.UtcNow.Date;
            // At most one licence notice is added, for whichever phase CronUtils reports as most
            // severe for this expiry and date.
            var phase = CronUtils.GetMostSeverePaidLicensePhase(expiry, today);
            // A phase without a case here adds nothing, so a licence not near expiry yields no
            // licence notice.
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

        /// <summary>
        /// Shared by every branch so each notice is built the same way; the icon is a plain name
        /// string passed through unchanged.
        /// </summary>
        private static PluginAdminNotification CreateNotification(
            PluginAdminNotificationType type,
            string title,
            string message,
            string icon) =>
            new PluginAdminNotification
            {
                Type = type,
                Title = title,
                Message = message,
                Icon = icon
            };
    }
}
