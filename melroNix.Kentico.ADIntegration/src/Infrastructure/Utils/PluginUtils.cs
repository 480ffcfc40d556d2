/*
 * Shared helpers that work out the site's public base URL, the plugin's content and log paths, and
 * licence expiry dates, and that format dates and support messages, normalize domains and test
 * connectivity. The base URL comes from a per-request value held in an AsyncLocal, which follows
 * the logical call flow across awaits. When that value is not set, the URL is built from the
 * current HttpContext, and outside any request the result is "/". Paths resolve through
 * Server.MapPath inside a request and against the application base directory otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Utils
{
    /// <summary>
    /// Cross-cutting helpers shared across controllers, services, gateways, and repositories.
    /// </summary>
    internal static class PluginUtils
    {
        // Public origin of the current request, set once per request and flowed through async calls.
        private static readonly AsyncLocal<string> RequestBaseUrl = new AsyncLocal<string>();

        internal static void SetRequestBaseUrl(string baseUrl)
        {
            // Blank input clears the value, so GetBaseUrl falls back to HttpContext instead of
            // returning whitespace.
            RequestBaseUrl.Value = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
        }

        internal static void ClearRequestBaseUrl()
        {
            // Resets the value for the current flow so later calls fall back to HttpContext.
            RequestBaseUrl.Value = null;
        }

        /// <summary>
        /// Public origin of this site (scheme + host + application path).
        /// </summary>
        public static string GetBaseUrl()
        {
            if (!string.IsNullOrEmpty(RequestBaseUrl.Value))
            {
                return RequestBaseUrl.Value;
            }

            return BuildBaseUrlFromHttpContext(HttpContext.Current);
        }

        /// <summary>
        /// Builds the base URL (authority + application path, ending in a slash) from the given request.
        /// </summary>
        internal static string BuildBaseUrlFromHttpContext(HttpContext context)
        {
            // With no request, as in a scheduled job, the result is the root-relative "/" rather
            // than an absolute URL.
            if (context?.Request?.Url == null)
            {
                return "/";
            }

            var authority = context.Request.Url.GetLeftPart(UriPartial.Authority);
            var appPath = context.Request.ApplicationPath ?? string.Empty;
            if (appPath == "/")
            {
                appPath = string.Empty;
            }

            var baseUrl = authority + appPath;
            return baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        public static bool HasInternetConnection()
        {
            try
            {
                // Any failure to open the stream, such as a DNS, TLS or HTTP error, counts as
                // offline. A successful open returns true without reading the body.
                using (var webClient = new WebClient())
                using (var stream = webClient.OpenRead("https://login.licensing.example/moas/login"))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return string.Empty;
            var normalized = domain.Trim().TrimEnd('/').ToLowerInvariant();
            if (normalized.StartsWith("https://", StringComparison.Ordinal))
                normalized = normalized.Substring("https://".Length);
            else if (normalized.StartsWith("http://", StringComparison.Ordinal))
                normalized = normalized.Substring("http://".Length);
            return normalized;
        }

        public static string FormatSupportQuery(string pluginName, string pluginVersion, string message)
        {
            // Example: ("AD", "1.2", "hi") gives "[AD v1.2] :hi"; a blank version drops the " v"
            // part.
            var label = !string.IsNullOrWhiteSpace(pluginVersion)
                ? $"{pluginName} v{pluginVersion}"
                : pluginName;
            return $"[{label}] :{message}";
        }

        public static string FormatDisplayDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Not available";
            }

            // The invariant culture is tried first, then the server's current culture. If both
            // fail, the result is the same placeholder as for empty input.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
                DateTime.TryParse(raw, out parsed))
            {
                return parsed.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture);
            }

            return "Not available";
        }

        /// <summary>
        /// Resolves the log file path under the site content directory.
        /// </summary>
        internal static string ResolveLogFilePath()
        {
            const string relativePath = "~/melroNixContent/melroNixLog.log";
            var context = HttpContext.Current;
            if (context != null)
            {
                return context.Server.MapPath(relativePath);
            }

            // Outside a request the "~/" is stripped and the separators are converted, giving
            // BaseDirectory\melroNixContent\melroNixLog.log on Windows.
            var trimmed = relativePath.TrimStart('~', '/');
            var combined = trimmed.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, combined);
        }

        internal static string ResolveContentDirectory()
        {
            var logPath = ResolveLogFilePath();
            return Path.GetDirectoryName(logPath);
        }

        internal static void EnsureContentDirectoryExists()
        {
            var contentDir = ResolveContentDirectory();
            // CreateDirectory also creates any missing parent directories.
            if (!string.IsNullOrEmpty(contentDir) && !Directory.Exists(contentDir))
            {
                Directory.CreateDirectory(contentDir);
            }
        }

        public static bool TryParseLicenseExpiryDate(string expiryText, out DateTime expiry)
        {
            expiry = default;
            if (string.IsNullOrWhiteSpace(expiryText))
            {
                return false;
            }

            // Tries the invariant culture, then en-US, then the current culture, and the first
            // success wins. If all three fail, expiry stays at default(DateTime).
            return DateTime.TryParse(expiryText, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) ||
                   DateTime.TryParse(expiryText, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out expiry) ||
                   DateTime.TryParse(expiryText, out expiry);
        }
    }
}
