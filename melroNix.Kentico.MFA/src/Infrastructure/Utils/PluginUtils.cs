/*
 * Shared static helpers. The base URL comes from a per-request override carried in an AsyncLocal,
 * falling back to the current HttpContext. The forms login URL is read from web.config and made
 * absolute, falling back to the base URL. The remaining helpers normalise domains, format support
 * queries and dates, parse license expiry text, resolve the content directory that holds the log,
 * and validate post-MFA redirect targets.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Configuration;

namespace melroNix.Kentico.MFA.Infrastructure.Utils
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
            // Blank input is stored as null, so GetBaseUrl falls back to HttpContext. The value
            // flows into async calls started after this point, and a change made inside one of
            // them does not flow back to its caller.
            RequestBaseUrl.Value = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
        }

        internal static void ClearRequestBaseUrl()
        {
            // After clearing, GetBaseUrl in this flow rebuilds the URL from the current request.
            RequestBaseUrl.Value = null;
        }

        /// <summary>
        /// Public origin of this site (scheme + host + application path).
        /// </summary>
        public static string GetBaseUrl()
        {
            if (!string.IsNullOrEmpty(RequestBaseUrl.Value))
            {
                // The override is returned exactly as set, so unlike the fallback it may lack a
                // trailing slash.
                return RequestBaseUrl.Value;
            }

            return BuildBaseUrlFromHttpContext(HttpContext.Current);
        }

        /// <summary>
        /// Login URL used by FormsAuthentication.RedirectToLoginPage().
        /// </summary>
        public static string GetFormsAuthenticationLoginUrl(HttpContext context = null)
        {
            context = context ?? HttpContext.Current;

            try
            {
                var appPath = context?.Request?.ApplicationPath;
                // Reads the authentication section configured at the application path, or at the
                // site root when there is no request.
                var authSection = (AuthenticationSection)WebConfigurationManager
                    .OpenWebConfiguration(string.IsNullOrEmpty(appPath) ? "/" : appPath)
                    .GetSection("system.web/authentication");

                var loginUrl = authSection?.Forms?.LoginUrl;
                if (string.IsNullOrWhiteSpace(loginUrl) || context?.Request == null)
                {
                    // No configured login URL, or no request, gives the base URL without its
                    // trailing slash; any exception below takes the same fallback.
                    return GetBaseUrl().TrimEnd('/');
                }

                loginUrl = loginUrl.Trim();
                // Normalises to the "~/" form VirtualPathUtility expects. "login.aspx" and
                // "/login.aspx" both become "~/login.aspx"; a site-rooted URL that already starts
                // with the application path ("/site/login.aspx" under "/site") stays as it is.
                if (!loginUrl.StartsWith("~/", StringComparison.Ordinal) &&
                    !loginUrl.StartsWith("/", StringComparison.Ordinal))
                {
                    loginUrl = "~/" + loginUrl.TrimStart('/');
                }
                else if (loginUrl.StartsWith("/", StringComparison.Ordinal) &&
                         !loginUrl.StartsWith("~/", StringComparison.Ordinal) &&
                         !loginUrl.StartsWith((appPath ?? string.Empty).TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // Under the root application the prefix tested is "/", so every site-rooted
                    // URL is left unchanged: "/login.aspx" stays and resolves to "/login.aspx".
                    // The application-path match ignores case.
                    loginUrl = "~" + loginUrl;
                }

                // Under application path "/site", "~/login.aspx" becomes "/site/login.aspx"; the
                // request's scheme, host and port are then put in front when the URL has them.
                var absolutePath = VirtualPathUtility.ToAbsolute(loginUrl, context.Request.ApplicationPath);
                var authority = context.Request.Url?.GetLeftPart(UriPartial.Authority);
                return string.IsNullOrEmpty(authority)
                    ? absolutePath
                    : authority + absolutePath;
            }
            catch
            {
                return GetBaseUrl().TrimEnd('/');
            }
        }

        /// <summary>
        /// Builds the base URL (authority + application path, ending in a slash) from the given request.
        /// </summary>
        internal static string BuildBaseUrlFromHttpContext(HttpContext context)
        {
            if (context?.Request?.Url == null)
            {
                // Without a request the result is "/", which GetFormsAuthenticationLoginUrl trims
                // to an empty string.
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
                // Any response counts as connected, and the stream is opened and disposed unread.
                // Any failure, including a timeout, reports false, and the call blocks the thread.
                using (var webClient = new WebClient())
                using (var stream = webClient.OpenRead("https://login.vendor.example/moas/login"))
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
            var label = !string.IsNullOrWhiteSpace(pluginVersion)
                ? $"{pluginName} v{pluginVersion}"
                : pluginName;
            // Name "Mfa", version "2.1" and message "help" give "[Mfa v2.1] :help"; a blank
            // version drops the version part.
            return $"[{label}] :{message}";
        }

        public static string FormatDisplayDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "Not available";
            }

            // The invariant culture is tried before the current one, so an ambiguous day and month
            // is read month-first when the invariant parse accepts it. Output is always a
            // three-letter English month, a two-digit day and a four-digit year.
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
            const string relativePath = "~/melroNixKenticoMFAContent/melroNixLog.log";
            var context = HttpContext.Current;
            if (context != null)
            {
                return context.Server.MapPath(relativePath);
            }

            // Same fallback as the file repository's path resolution: leading tildes and slashes
            // are stripped and the rest is joined to the AppDomain base directory.
            var trimmed = relativePath.TrimStart('~', '/');
            var combined = trimmed.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, combined);
        }

        internal static string ResolveContentDirectory()
        {
            // The content directory is defined as the log file's folder, so the two paths cannot
            // drift apart.
            var logPath = ResolveLogFilePath();
            return Path.GetDirectoryName(logPath);
        }

        internal static void EnsureContentDirectoryExists()
        {
            var contentDir = ResolveContentDirectory();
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

            // The first culture that accepts the text wins: invariant, then en-US, then the
            // current culture. Blank text or no match returns false with expiry left at its
            // default.
            return DateTime.TryParse(expiryText, CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) ||
                   DateTime.TryParse(expiryText, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out expiry) ||
                   DateTime.TryParse(expiryText, out expiry);
        }

        /// <summary>
        /// Allows only paths on the current host: /Path, ~/Path, or ?query — blocks off-site and schemed URLs.
        /// </summary>
        public static bool TryValidateSameOriginRelativePath(string url, bool allowEmpty, out string normalizedUrl, out string error)
        {
            normalizedUrl = null;
            error = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                if (allowEmpty)
                {
                    normalizedUrl = string.Empty;
                    return true;
                }

                error = "Post-MFA endpoint is required.";
                return false;
            }

            var candidate = url.Trim();
            // Carriage return, line feed and null characters are refused anywhere in the value,
            // not only at its start.
            if (candidate.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                error = "Post-MFA endpoint contains invalid characters.";
                return false;
            }

            // Query-only targets are accepted as given, since they stay on the current path.
            if (candidate.StartsWith("?", StringComparison.Ordinal) ||
                candidate.StartsWith("/?", StringComparison.Ordinal))
            {
                normalizedUrl = candidate;
                return true;
            }

            // "~//host" and "~/\host" resolve at the application root to the off-site forms below.
            if (candidate.StartsWith("~/", StringComparison.Ordinal) &&
                !candidate.StartsWith("~//", StringComparison.Ordinal) &&
                !candidate.StartsWith("~/\\", StringComparison.Ordinal))
            {
                normalizedUrl = candidate;
                return true;
            }

            if (candidate.StartsWith("/", StringComparison.Ordinal))
            {
                if (candidate.StartsWith("//", StringComparison.Ordinal) ||
                    candidate.StartsWith("/\\", StringComparison.Ordinal) ||
                    candidate.IndexOf("://", StringComparison.Ordinal) >= 0)
                {
                    error = "Post-MFA endpoint must be a relative path on this site.";
                    return false;
                }

                normalizedUrl = candidate;
                return true;
            }

            // Anything else is refused, for example "Home" or an absolute URL with a scheme.
            error = "Post-MFA endpoint must be a relative path (for example /Home or ~/Dashboard).";
            return false;
        }

    }
}
