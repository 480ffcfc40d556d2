/*
 * An onboarding step with Order 3 that points to the admin login page. It counts as complete only
 * while the current session is authenticated, so it becomes due again once the session ends.
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Onboarding.Steps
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
            // The HttpContext argument is not read; the state comes from the injected session
            // context.
            return _session.IsAuthenticated;
        }
    }
}
