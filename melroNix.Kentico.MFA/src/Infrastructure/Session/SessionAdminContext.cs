/*
 * Marks a browser session as holding a signed-in plugin admin by storing the admin's email under
 * one session key built from the plugin prefix. SetAdminEmail signs in, IsAuthenticated and
 * AdminEmail read that entry, and SignOut removes it. Without an HTTP session, every read reports
 * signed out and every write does nothing.
 */
using System;
using System.Web;
using System.Web.SessionState;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Session
{
    /// <summary>
    /// Session admin context using a plugin-scoped key (mo_admin_{PluginPrefix}).
    /// One isolated admin session per plugin per browser session.
    /// </summary>
    public sealed class SessionAdminContext : ISessionAdminContext
    {
        private readonly string _sessionKey;

        public SessionAdminContext(IPluginProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            if (string.IsNullOrWhiteSpace(profile.PluginPrefix))
            {
                throw new InvalidOperationException("PluginPrefix is required for admin session isolation.");
            }

            // For a prefix of "mfa" the key is "mo_admin_mfa", so plugins with different prefixes
            // never read each other's admin.
            _sessionKey = "mo_admin_" + profile.PluginPrefix;
        }

        public void SetAdminEmail(string email)
        {
            // A blank email is ignored rather than stored, since IsAuthenticated treats an empty
            // value as signed out.
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            var session = GetSession();
            if (session == null)
            {
                return;
            }

            _ = session.SessionID;
            session[_sessionKey] = email;
        }

        public bool IsAuthenticated
        {
            get
            {
                var session = GetSession();
                return session?[_sessionKey] != null && !string.IsNullOrEmpty(session[_sessionKey]?.ToString());
            }
        }

        public string AdminEmail
        {
            get
            {
                var session = GetSession();
                // Returns null, not an empty string, when there is no session or no entry.
                return session?[_sessionKey]?.ToString();
            }
        }

        public void SignOut()
        {
            var session = GetSession();
            if (session == null)
            {
                return;
            }

            session.Remove(_sessionKey);
        }

        private static HttpSessionState GetSession()
        {
            return HttpContext.Current?.Session;
        }
    }
}
