// Stand-in for Kentico CMS (not available): the authentication event Kentico raises when a user's
// name and password match, before the user is signed in. A handler may redirect the response (the
// sign-in page then stops) or clear User (the sign-in is refused).
using System;

namespace CMS.Membership
{
    public static class SecurityEvents
    {
        public static readonly AuthenticationHandler Authenticate = new AuthenticationHandler();
    }

    public sealed class AuthenticationHandler
    {
        public event EventHandler<AuthenticationEventArgs> Execute;

        internal void StartEvent(AuthenticationEventArgs e) => Execute?.Invoke(this, e);
    }

    public sealed class AuthenticationEventArgs : EventArgs
    {
        public UserInfo User { get; set; }
    }
}
