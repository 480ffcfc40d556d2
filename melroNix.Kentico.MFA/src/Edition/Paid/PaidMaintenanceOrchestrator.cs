/*
 * Runs the two scheduled cycles of the paid edition. Both start only with internet and with both
 * "userid" and "sml_lk" stored. Both log and swallow any exception, so a failing cycle never
 * reaches the scheduler. The licence cycle hands off to the maintenance service. The update cycle
 * compares the newest version from the API with the installed one, records "NewPluginVersion" and
 * "IsUpdateAvailable", and emails the admin once per newly found update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid
{
    /// <summary>Paid maintenance: license fetch/notifications and plugin update checks.</summary>
    public sealed class PaidMaintenanceOrchestrator : IPaidMaintenanceOrchestrator
    {
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IPaidMelroNixApi _api;
        private readonly IPluginMaintenanceService _maintenance;
        private readonly IPluginLogger _logger;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PaidMaintenanceOrchestrator(
            ISettingsRepository settings,
            IPluginProfile profile,
            IPaidMelroNixApi api,
            IPluginMaintenanceService maintenance,
            IPluginLogger logger)
        {
            _settings = settings;
            _profile = profile;
            _api = api;
            _maintenance = maintenance;
            _logger = logger;
        }

        public async Task RunLicenseCycleAsync(CancellationToken cancellationToken = default)
        {
            // An unregistered or unlicensed plugin is skipped silently, and nothing is logged.
            if (!PluginUtils.HasInternetConnection()
                || string.IsNullOrEmpty(_settings.Get("userid"))
                || string.IsNullOrEmpty(_settings.Get("sml_lk")))
            {
                return;
            }

            try
            {
                // The two calls run one after the other, so notification emails are handled only
                // after the details fetch finishes. If the fetch throws, no emails are processed
                // in this cycle.
                await _maintenance.FetchLicenseDetailsAsync(cancellationToken).ConfigureAwait(false);
                await _maintenance.ProcessLicenseNotificationEmailsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError("License maintenance cycle failed.", exception);
            }
        }

        public async Task RunUpdateCycleAsync(CancellationToken cancellationToken = default)
        {
            if (!PluginUtils.HasInternetConnection()
                || string.IsNullOrEmpty(_settings.Get("userid"))
                || string.IsNullOrEmpty(_settings.Get("sml_lk")))
            {
                return;
            }

            try
            {
                var updateContent = await _api.CheckPluginUpdateAsync(cancellationToken).ConfigureAwait(false);
                // An empty or null body ends the cycle quietly and leaves the update flags as they
                // were.
                if (string.IsNullOrEmpty(updateContent))
                {
                    return;
                }

                var updateData = _serializer.Deserialize<Dictionary<string, object>>(updateContent);
                if (updateData == null
                    || !updateData.TryGetValue("status", out var status)
                    || status?.ToString() != "SUCCESS")
                {
                    return;
                }

                updateData.TryGetValue("newVersion", out var newVersionValue);
                var newVersion = newVersionValue?.ToString();
                // A missing, blank or unparsable newVersion, such as "v2", ends the cycle without
                // touching settings.
                if (string.IsNullOrWhiteSpace(newVersion)
                    || !Version.TryParse(newVersion, out var latestVersion))
                {
                    return;
                }

                // The stored "InstalledPluginVersion" takes precedence over the profile's version.
                // If neither parses, installedVersion stays null; Version ranks any instance above
                // null, so an update is then reported.
                Version.TryParse(
                    _settings.Get("InstalledPluginVersion")
                    ?? _profile.PluginVersion,
                    out var installedVersion);

                // Example: latest 2.1.0 against installed 2.1.0 gives no update, and the flag is
                // reset to "false" so a later release can send its email again.
                if (latestVersion <= installedVersion)
                {
                    _settings.Set("IsUpdateAvailable", "false");
                    return;
                }

                // The match ignores case, so "True" also counts as already notified.
                var hasUpdateAlreadyAvailable = string.Equals(
                    _settings.Get("IsUpdateAvailable"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);

                // The newest version is recorded on every run that finds one newer, even when the
                // admin was already told.
                _settings.Set("NewPluginVersion", newVersion);
                if (!hasUpdateAlreadyAvailable)
                {
                    var pluginName = _profile?.PluginName ?? PluginConstants.PluginName;
                    var body = PluginConstants.UpdateAvailableEmailBody(pluginName, newVersion);
                    var emailBody = CronUtils.BuildAdminEmailHtml(pluginName, body);
                    var subject = PluginConstants.UpdateAvailableEmailSubject(pluginName, newVersion);
                    // The flag is set once the send call returns, whatever bool it returns. If the
                    // call throws, the flag stays unset and the next cycle tries again.
                    await _api.SendAdminEmailAsync(subject, emailBody, cancellationToken).ConfigureAwait(false);
                    _settings.Set("IsUpdateAvailable", "true");
                }
            }
            catch (Exception exception)
            {
                _logger.LogError("Plugin update maintenance cycle failed.", exception);
            }
        }
    }
}
