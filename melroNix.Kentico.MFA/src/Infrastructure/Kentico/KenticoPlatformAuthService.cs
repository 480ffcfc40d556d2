using System.Web;
using CMS.Membership;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Infrastructure.Kentico
{
    /// <summary>
    /// Kentico sign-out and sign-in through its AuthenticationHelper.
    /// </summary>
    public sealed class KenticoPlatformAuthService : IPlatformAuthService
    {
        public void SignOut(HttpContext context)
        {
            AuthenticationHelper.SignOut();
        }

        /// <summary>
        /// Signs the user in with a session cookie and returns to the page first asked for; a
        /// return URL that is not a path on this site goes to the site root.
        /// </summary>
        public void CompleteLogin(HttpContext context, string userName, string returnUrl)
        {
            AuthenticationHelper.AuthenticateUser(userName, false);
            if (!PluginUtils.TryValidateSameOriginRelativePath(returnUrl, false, out var target, out _))
            {
                target = "/";
            }

            MoRedirect.To(context.Response, target);
        }
    }
}
