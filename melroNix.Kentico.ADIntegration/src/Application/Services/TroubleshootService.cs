/*
 * Backs the troubleshooting page. It reads the four log-level flags from settings, reports whether
 * the log file exists and whether it can be written, toggles one level flag, and empties the log
 * file. The writability probe opens the log file for writing, creating it if it is missing, and
 * succeeds only if that open works. Clearing truncates the file while holding a lock on the
 * FilePluginLogger type object. Failures are mapped to user-facing result messages.
 */
using System;
using System.IO;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Logging;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Application.Services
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

        public TroubleshootPageModel GetPageModel()
        {
            var logFilePath = PluginUtils.ResolveLogFilePath();
            return new TroubleshootPageModel
            {
                DebugLogsEnabled = string.Equals(_settings.Get("LogDebugEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                InfoLogsEnabled = string.Equals(_settings.Get("LogInfoEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                WarningLogsEnabled = string.Equals(_settings.Get("LogWarningEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                ErrorLogsEnabled = string.Equals(_settings.Get("LogErrorEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                // Read before the writability probe, which creates an empty log file.
                LogFileExists = File.Exists(logFilePath),
                IsLogDirectoryWritable = IsLogDirectoryWritable(),
                SupportEmail = "support@vendor.example"
            };
        }

        /// <summary>
        /// The key is written as given, so a caller should pass one of the log-level keys read in
        /// GetPageModel; the lower-case "true" or "false" written here matches the case-insensitive
        /// reads.
        /// </summary>
        public void SetLogLevelEnabled(string settingKey, bool enabled)
        {
            _settings.Set(settingKey, enabled ? "true" : "false");
        }

        public bool IsLogDirectoryWritable()
        {
            try
            {
                // The directory is created first, so a missing folder is not reported as
                // unwritable.
                PluginUtils.EnsureContentDirectoryExists();
                var logFile = PluginUtils.ResolveLogFilePath();
                // Opening an existing file instead of recreating it keeps its contents;
                // FileShare.Read lets other readers keep the file open during the probe.
                using (var stream = new FileStream(
                    logFile,
                    File.Exists(logFile) ? FileMode.Open : FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read))
                {
                    // Seeking to the end writes nothing, so an existing log is left unchanged.
                    stream.Seek(0, SeekOrigin.End);
                }
                return true;
            }
            catch
            {
                // Any exception, whether from permissions, a bad path or a locked file, is
                // reported as not writable.
                return false;
            }
        }

        public MOResult ClearLogs()
        {
            try
            {
                var logFile = PluginUtils.ResolveLogFilePath();
                // The file is emptied only while holding this lock, so other code locking the same
                // type object cannot run during the truncation.
                lock (typeof(FilePluginLogger))
                {
                    // A missing log file is not an error; the call still reports success.
                    if (File.Exists(logFile))
                        File.WriteAllText(logFile, string.Empty);
                }

                _logger.LogInformation("Plugin logs cleared from troubleshoot page.");
                return MOResult.Ok("Logs cleared successfully.");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission errors are caught before the general handler, so they get the more
                // specific message that points at the content folder.
                _logger.LogError("Clear logs failed due to permissions.", ex);
                return MOResult.Fail("Unable to clear logs. Verify write permissions on melroNixContent.");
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
