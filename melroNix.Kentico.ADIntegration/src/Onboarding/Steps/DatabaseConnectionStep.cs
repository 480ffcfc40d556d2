/*
 * The first onboarding step (Order 1), pointing to the database selection page. It is complete
 * when the plugin profile needs no database, or when the bootstrap store's "IsDbInitialized" value
 * is "true".
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Onboarding.Steps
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
            // The profile is tested first, so the bootstrap store is not read when no database is
            // needed. The comparison is exact and case-sensitive: "True" or a missing value leaves
            // the step open.
            return !_profile.IsDbConnectionNeeded || _bootstrap.Get("IsDbInitialized") == "true";
        }
    }
}
