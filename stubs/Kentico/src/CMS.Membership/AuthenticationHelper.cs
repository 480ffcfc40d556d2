// Stand-in for Kentico CMS (not available): Kentico's sign-in and sign-out over ASP.NET forms authentication.
using System;
using System.Web.Security;

namespace CMS.Membership
{
    public static class AuthenticationHelper
    {
        /// <summary>
        /// Checks the name and password against the user store and raises SecurityEvents.Authenticate
        /// for a match. Returns the event's user (a handler may clear it), or null; signs nobody in.
        /// </summary>
        public static UserInfo AuthenticateUser(string userName, string password)
        {
            var user = UserInfoProvider.GetUserInfo(userName);
            if (user == null || !string.Equals(user.UserPassword, password, StringComparison.Ordinal))
                return null;

            var e = new AuthenticationEventArgs { User = user };
            SecurityEvents.Authenticate.StartEvent(e);
            return e.User;
        }

        /// <summary>Signs the user in: issues the forms-authentication cookie.</summary>
        public static void AuthenticateUser(string userName, bool createPersistentCookie, bool loadCultures = true)
        {
            FormsAuthentication.SetAuthCookie(userName, createPersistentCookie);
        }

        /// <summary>Signs the current user out: expires the forms-authentication cookie. The session stays.</summary>
        public static void SignOut()
        {
            FormsAuthentication.SignOut();
        }
    }
}
