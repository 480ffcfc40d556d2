/*
 * Backs a troubleshooting page: reports which log levels are on and whether the log file exists
 * and can be written, and lets an admin switch levels and empty the log. Log-level flags are
 * stored as the strings "true" and "false", which is what the page model compares against.
 * Writability is tested by opening the log file for writing, so the existence check has to run
 * before it.
 */
using System;
using System.IO;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Logging;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Application.Services
{

    public sealed class TroubleshootService : ITroubleshootService
    {
        private readonly ISettingsRepository _settings;
        private readonly IPluginLogger _logger;

        public TroubleshootService(ISettingsRepository settings, IPluginLogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Any stored value other than "true" in any case, including a missing one, shows as off.
        /// </summary>
        public TroubleshootPageModel GetPageModel()
        {
            var logPath = PluginUtils.ResolveLogFilePath();
            return new TroubleshootPageModel
            {
                DebugLogsEnabled = string.Equals(_settings.Get("LogDebugEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                InfoLogsEnabled = string.Equals(_settings.Get("LogInfoEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                WarningLogsEnabled = string.Equals(_settings.Get("LogWarningEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                ErrorLogsEnabled = string.Equals(_settings.Get("LogErrorEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                // Read before the writability probe, which creates an empty log file.
                LogFileExists = File.Exists(logPath),
                IsLogDirectoryWritable = IsLogDirectoryWritable(),
                SupportEmail = "support@plugin-vendor.example"
            };
        }

        /// <summary>
        /// The key is written as given; GetPageModel reads only the four log-level keys.
        /// </summary>
        public void SetLogLevelEnabled(string settingKey, bool enabled)
        {
            _settings.Set(settingKey, enabled ? "true" : "false");
        }

        /// <summary>
        /// Opens the file for writing, creating it when absent, without writing any bytes; any
        /// exception, such as missing permission, reports false.
        /// </summary>
        public bool IsLogDirectoryWritable()
        {
            try
            {
                PluginUtils.EnsureContentDirectoryExists();
                var logPath = PluginUtils.ResolveLogFilePath();
                using (var stream = new FileStream(logPath, File.Exists(logPath) ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    stream.Seek(0, SeekOrigin.End);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public MOResult ClearLogs()
        {
            try
            {
                var logPath = PluginUtils.ResolveLogFilePath();
                // Locks on the FilePluginLogger type object, so truncation is serialized with any
                // other code taking the same lock.
                lock (typeof(FilePluginLogger))
                {
                    if (File.Exists(logPath))
                    {
                        // Truncates rather than deletes; a missing file is left missing.
                        File.WriteAllText(logPath, string.Empty);
                    }
                }

                _logger.LogInformation("Plugin logs cleared from troubleshoot page.");
                return MOResult.Ok("Logs cleared successfully.");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Specific exceptions are caught first to give a permission or file-in-use
                // message, and anything else gets a generic one; each failure is logged with its
                // exception.
                _logger.LogError("Clear logs failed due to permissions.", ex);
                return MOResult.Fail("Unable to clear logs. Verify write permissions on melroNixKenticoMFAContent.");
            }
            catch (IOException ex)
            {
                _logger.LogError("Clear logs failed because the file is in use.", ex);
                return MOResult.Fail("Unable to clear logs. The log file may be in use.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Clear logs failed.", ex);
                return MOResult.Fail("Unable to clear logs. Please try again.");
            }
        }
    }
}
