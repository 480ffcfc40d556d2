/*
 * An onboarding step with Order 2 that points to the admin registration page. It is complete once
 * the "userid" setting holds a value, which the paid online login channel writes after a
 * successful sign-in.
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Onboarding.Steps
{
    /// <summary>
    /// Complete once an admin account ("userid") is stored.
    /// </summary>
    public sealed class AdminRegistrationStep : IOnboardingStep
    {
        private readonly ISettingsRepository _settings;

        public AdminRegistrationStep(ISettingsRepository settings)
        {
            _settings = settings;
        }

        public int Order => 2;

        public string PageVirtualPath => PluginContentPaths.AdminRegistrationPage;

        public bool IsComplete(HttpContext context)
        {
            // Both null and empty count as not registered. Whitespace counts as registered,
            // because only IsNullOrEmpty is checked.
            return !string.IsNullOrEmpty(_settings.Get("userid"));
        }
    }
}
