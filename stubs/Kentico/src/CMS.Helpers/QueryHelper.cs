// Stand-in for Kentico CMS (not available): reading the current request's query string.
using System.Web;

namespace CMS.Helpers
{
    public static class QueryHelper
    {
        /// <summary>The query-string value of that name, or defaultValue when it is missing or there is no request.</summary>
        public static string GetString(string name, string defaultValue) =>
            HttpContext.Current?.Request.QueryString[name] ?? defaultValue;
    }
}
