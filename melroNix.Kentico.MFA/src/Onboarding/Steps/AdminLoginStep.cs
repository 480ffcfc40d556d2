/*
 * An onboarding step with Order 3, pointing to the admin login page. It is complete only while
 * this session's plugin admin is authenticated, so it becomes due again once the session ends.
 */
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Onboarding.Steps
{
    /// <summary>
    /// Complete while the plugin admin is signed in to this session.
    /// </summary>
    public sealed class AdminLoginStep : IOnboardingStep
    {
        private readonly ISessionAdminContext _session;

        public AdminLoginStep(ISessionAdminContext session)
        {
            _session = session;
        }

        public int Order => 3;

        public string PageVirtualPath => PluginContentPaths.AdminLoginPage;

        public bool IsComplete(HttpContext context)
        {
            // The HttpContext parameter is not read; the answer comes from the session context
            // alone.
            return _session.IsAuthenticated;
        }
    }
}
