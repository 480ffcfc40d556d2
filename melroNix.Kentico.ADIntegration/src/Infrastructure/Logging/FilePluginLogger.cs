/*
 * Appends formatted entries to the plugin's log file, reading each level's on/off setting on every
 * call, so a changed setting applies to the next message. A static lock serializes file appends
 * across all logger instances in the process, and any failure while preparing or writing is
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Logging
{
    /// <summary>
    /// Writes plugin logs per level, each level gated by its own setting.
    /// </summary>
    public sealed class FilePluginLogger : IPluginLogger
    {
        /// <summary>
        /// Static so that separate logger instances still share one lock for the same file.
        /// </summary>
        private static readonly object WriteLock = new object();

        private readonly ISettingsRepository _settings;

        public FilePluginLogger(ISettingsRepository settings)
        {
            _settings = settings;
        }

        public void LogDebug(string message)
        {
            WriteIfEnabled("LogDebugEnabled", "DEBUG", message, null);
        }

        public void LogInformation(string message)
        {
            WriteIfEnabled("LogInfoEnabled", "INFO", message, null);
        }

        public void LogWarning(string message)
        {
            WriteIfEnabled("LogWarningEnabled", "WARNING", message, null);
        }

        public void LogError(string message, Exception exception = null)
        {
            WriteIfEnabled("LogErrorEnabled", "ERROR", message, exception);
        }

        private void WriteIfEnabled(string settingKey, string levelTag, string message, Exception exception)
        {
            if (!IsLevelEnabled(settingKey))
            {
                return;
            }

            try
            {
                PluginUtils.EnsureContentDirectoryExists();
                // The entry is built outside the lock so only the file append is serialized.
                var entry = FormatLogEntry(levelTag, message, exception);
                lock (WriteLock)
                {
                    File.AppendAllText(PluginUtils.ResolveLogFilePath(), entry);
                }
            }
            catch
            {
                // Logging must never break plugin operation.
            }
        }

        /// <summary>
        /// Only a value of "true", in any letter case, enables a level; missing, empty or other
        /// values disable it.
        /// </summary>
        private bool IsLevelEnabled(string settingKey)
        {
            return string.Equals(_settings.Get(settingKey), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The timestamp is local time on a 12-hour clock with weekday and month names in the
        /// invariant culture; a blank message leaves the text empty, and exception details follow
        /// the message on a new line.
        /// </summary>
        private static string FormatLogEntry(string levelTag, string message, Exception exception)
        {
            var timestamp = DateTime.Now.ToString("hh:mm:ss tt dddd, MMMM dd, yyyy", CultureInfo.InvariantCulture);
            var text = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
            if (exception != null)
            {
                text = string.IsNullOrEmpty(text)
                    ? FormatException(exception)
                    : $"{text}{Environment.NewLine}{FormatException(exception)}";
            }

            return "-------------------------------" + Environment.NewLine
                + $"Log Entry : {timestamp}{Environment.NewLine}"
                + $"  :[{levelTag}] {text}{Environment.NewLine}"
                + "-------------------------------" + Environment.NewLine;
        }

        /// <summary>
        /// Only the inner exception's message is included, not its type or stack trace; a null
        /// exception gives an empty string.
        /// </summary>
        internal static string FormatException(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            return $"Exception Type={ex.GetType()}{Environment.NewLine}"
                + $"Message={ex.Message}{Environment.NewLine}"
                + $"StackTrace={ex.StackTrace}{Environment.NewLine}"
                + $"InnerException={ex.InnerException?.Message ?? string.Empty}";
        }
    }
}
