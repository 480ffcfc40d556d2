/*
 * Stores and reads plain strings in the ASP.NET session of the current request. With no request,
 * no session or a blank key, saving and clearing do nothing and reading returns an empty string.
 */
using System.Web;

namespace melroNix.Kentico.MFA.Infrastructure.Session
{
    /// <summary>
    /// String values kept in the current HTTP session.
    /// </summary>
    public sealed class MOSessionStore : Application.Ports.IMOSessionStore
    {
        public void Save(string key, string value)
        {
            var session = HttpContext.Current?.Session;
            if (session == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            session[key] = value ?? string.Empty;
        }

        public string Get(string key)
        {
            var session = HttpContext.Current?.Session;
            if (session == null || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            // A missing key reads back as empty, and so does a value of another type stored under
            // the key.
            return session[key] as string ?? string.Empty;
        }

        public void Clear(string key)
        {
            var session = HttpContext.Current?.Session;
            if (session == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            session.Remove(key);
        }
    }
}
