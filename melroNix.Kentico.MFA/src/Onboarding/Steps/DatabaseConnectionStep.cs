/*
 * Onboarding step with order 1 that sends the user to the database selection page. It ignores the
 * HttpContext argument and judges completion from the profile and the bootstrap store alone.
 */
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Onboarding.Steps
{
    /// <summary>
    /// Complete when no database is needed or the bootstrap store marks it initialised, as in
    /// OnboardingGate.ResolveAnonymousEntryPoint.
    /// </summary>
    public sealed class DatabaseConnectionStep : IOnboardingStep
    {
        private readonly IPluginProfile _profile;
        private readonly IBootstrapConfigStore _bootstrap;

        public DatabaseConnectionStep(IPluginProfile profile, IBootstrapConfigStore bootstrap)
        {
            _profile = profile;
            _bootstrap = bootstrap;
        }

        public int Order => 1;

        public string PageVirtualPath => PluginContentPaths.DbSelectionPage;

        public bool IsComplete(HttpContext context)
        {
            // The profile check short-circuits, so the store is read only when a database is
            // needed. The match is exact and case-sensitive, so a missing key or the value "True"
            // leaves the step incomplete.
            return !_profile.IsDbConnectionNeeded || _bootstrap.Get("IsDbInitialized") == "true";
        }
    }
}
