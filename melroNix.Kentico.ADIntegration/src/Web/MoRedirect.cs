/*
 * Issues redirects that let the request finish instead of aborting it, and marks the current
 * request so later stages can tell a redirect is pending.
 */
using System;
using System.Web;

namespace melroNix.Kentico.ADIntegration.Web
{
    public static class MoRedirect
    {
        private const string RedirectPendingKey = "melroNix.Kentico.ADIntegration.RedirectPending";

        public static void To(HttpResponse? response, string? url)
        {
            if (response == null || string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            var target = ResolveUrl(url!);
            // Passing false avoids ending the response by thread abort; SuppressContent keeps
            // later output from reaching the client.
            response.Redirect(target, false);
            response.SuppressContent = true;

            if (HttpContext.Current != null)
            {
                HttpContext.Current.Items[RedirectPendingKey] = true;
            }
        }

        public static bool IsRedirectPending(HttpContext? context)
        {
            return context?.Items[RedirectPendingKey] is bool pending && pending;
        }

        /// <summary>
        /// Only "~/" paths are expanded: "~/a/b.aspx" with application path "/site" becomes
        /// "/site/a/b.aspx". Other URLs, or any URL outside a request, pass through unchanged.
        /// </summary>
        private static string ResolveUrl(string url)
        {
            if (!url.StartsWith("~/", StringComparison.Ordinal))
            {
                return url;
            }

            var context = HttpContext.Current;
            if (context?.Request == null)
            {
                return url;
            }

            return VirtualPathUtility.ToAbsolute(url, context.Request.ApplicationPath);
        }
    }
}
