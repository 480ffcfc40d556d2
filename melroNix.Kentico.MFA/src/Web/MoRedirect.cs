/*
 * Issues redirects without ending the request and records in HttpContext.Items that one is
 * pending, so later code in the same request can check IsRedirectPending and stop its work.
 */
using System.Web;

namespace melroNix.Kentico.MFA.Web
{
    public static class MoRedirect
    {
        private const string RedirectPendingKey = "melroNix.Kentico.MFA.RedirectPending";

        public static void To(HttpResponse response, string url)
        {
            if (response == null || string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            var absoluteUrl = ResolveUrl(url);
            // endResponse false lets the page lifecycle run on instead of aborting the thread;
            // SuppressContent keeps any later output out of the body.
            response.Redirect(absoluteUrl, false);
            response.SuppressContent = true;

            if (System.Web.HttpContext.Current != null)
            {
                System.Web.HttpContext.Current.Items[RedirectPendingKey] = true;
            }
        }

        public static bool IsRedirectPending(HttpContext context)
        {
            if (context?.Items[RedirectPendingKey] is bool pending && pending)
            {
                return true;
            }

            return false;
        }

        private static string ResolveUrl(string url)
        {
            // Only "~/" paths are rewritten, e.g. "~/Pages/a.aspx" under application path "/site"
            // becomes "/site/Pages/a.aspx"; other URLs, and "~/" paths with no current request,
            // are returned as given.
            if (!url.StartsWith("~/", System.StringComparison.Ordinal))
            {
                return url;
            }

            var context = System.Web.HttpContext.Current;
            if (context?.Request == null)
            {
                return url;
            }

            return System.Web.VirtualPathUtility.ToAbsolute(url, context.Request.ApplicationPath);
        }
    }
}
