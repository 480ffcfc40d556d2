/*
 * An onboarding step with Order 4, after admin login, that points to the licence activation page.
 * It has no completeness rule of its own. It returns whatever OnboardingGate.IsLicenseActive
 * reports for the stored settings, the edition profile and the crypto service, so the step and the
 * gate always agree.
 */
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Onboarding.Steps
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
            return OnboardingGate.IsLicenseActive(_settings, _profile, _crypto);
        }
    }
}
