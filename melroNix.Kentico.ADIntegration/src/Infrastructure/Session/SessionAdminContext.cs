/*
 * Stores the signed-in admin's email in the ASP.NET session under a key built from the plugin
 * prefix, so each plugin profile has its own slot. Each member fetches HttpContext.Current's
 * session at call time. When there is no request or session, a member does nothing or returns
 * false or null instead of throwing.
 */
using System;
using System.Web;
using System.Web.SessionState;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Session
{
    /// <summary>
    /// Admin session using plugin-prefixed keys to avoid cross-module collisions.
    /// </summary>
    public sealed class SessionAdminContext : ISessionAdminContext
    {
        private readonly string _sessionKey;

        public SessionAdminContext(IPluginProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            if (string.IsNullOrWhiteSpace(profile.PluginPrefix))
                throw new InvalidOperationException("PluginPrefix is required for admin session isolation.");

            // Example: a prefix of "ad" gives the key "mo_admin_ad". The prefix is used as given,
            // without trimming.
            _sessionKey = "mo_admin_" + profile.PluginPrefix;
        }

        public void SetAdminEmail(string email)
        {
            // A blank email is ignored, so it cannot clear an existing sign-in; SignOut removes
            // the entry instead.
            if (string.IsNullOrWhiteSpace(email))
                return;

            var session = GetSession();
            if (session == null)
                return;

            session[_sessionKey] = email;
        }

        public bool IsAuthenticated
        {
            get
            {
                var session = GetSession();
                // Counts as authenticated only when the stored value exists and its string form is
                // non-empty.
                return session != null &&
                       session[_sessionKey] != null &&
                       !string.IsNullOrEmpty(session[_sessionKey]?.ToString());
            }
        }

        public string AdminEmail
        {
            get
            {
                var session = GetSession();
                return session?[_sessionKey]?.ToString();
            }
        }

        public void SignOut()
        {
            var session = GetSession();
            if (session == null)
                return;

            session.Remove(_sessionKey);
        }

        private static HttpSessionState GetSession()
        {
            return HttpContext.Current?.Session;
        }
    }
}
