/*
 * Builds the login URL that carries a two-factor error code and an optional message as URL-encoded
 * query values.
 */
using System.Web;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Web
{
    public static class TfaErrorRedirectBuilder
    {
        public static string Build(string errorCode, string message = null)
        {
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                errorCode = PluginConstants.MoErrorUnknown;
            }

            var query = PluginConstants.MoErrorQueryParam + "=" + HttpUtility.UrlEncode(errorCode);
            if (!string.IsNullOrWhiteSpace(message))
            {
                query += "&message=" + HttpUtility.UrlEncode(message);
            }

            // For example, Build("tfa_disabled", "Not set up") yields the login URL followed by
            // "?moerror=tfa_disabled&message=Not+set+up"; a blank code becomes "unknown".
            return PluginUtils.GetFormsAuthenticationLoginUrl(null) + "?" + query;
        }
    }
}
