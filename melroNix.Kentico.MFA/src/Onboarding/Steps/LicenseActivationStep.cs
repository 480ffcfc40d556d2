/*
 * Onboarding step with order 4 that leads to the licence activation page. It leaves its completion
 * test wholly to OnboardingGate.IsLicenseActive, passing the settings repository, profile and
 * crypto service it was built with, and it ignores the request context.
 */
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Onboarding.Steps
{
    /// <summary>
    /// Complete once the stored licence is activated for the edition (OnboardingGate.IsLicenseActive).
    /// </summary>
    public sealed class LicenseActivationStep : IOnboardingStep
    {
        private readonly ISettingsRepository _settings;
        private readonly IPluginProfile _profile;
        private readonly IConfigCryptoService _crypto;

        public LicenseActivationStep(ISettingsRepository settings, IPluginProfile profile, IConfigCryptoService crypto)
        {
            _settings = settings;
            _profile = profile;
            _crypto = crypto;
        }

        public int Order => 4;

        public string PageVirtualPath => PluginContentPaths.LicenseActivationPage;

        public bool IsComplete(HttpContext context)
        {
            // Nothing is cached here, so a licence activated or revoked shows on the next check.
            return OnboardingGate.IsLicenseActive(_settings, _profile, _crypto);
        }
    }
}
