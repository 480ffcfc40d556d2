/*
 * An onboarding step with Order 2 for the admin registration page. It is complete once any
 * non-empty "userid" value is stored.
 */
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Onboarding.Steps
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
            // Null and empty count as not registered; whitespace counts as registered, since only
            // IsNullOrEmpty is checked.
            return !string.IsNullOrEmpty(_settings.Get("userid"));
        }
    }
}
