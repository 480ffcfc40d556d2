/*
 * Read-only view of a plugin profile for page markup and onboarding checks; its properties read
 * the profile on every access, so nothing is cached.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Web
{
    public sealed class PluginUiContext
    {
        private readonly IPluginProfile _profile;

        public PluginUiContext(IPluginProfile profile)
        {
            _profile = profile;
        }

        public string PluginName => _profile.PluginName;
        public string PluginVersion => _profile.PluginVersion;
        public string EditionLabel => FormatEdition(_profile.Edition);
        public bool IsTrialEdition => _profile.Edition == PluginEdition.Trial;
        public bool IsDbConnectionNeeded => _profile.IsDbConnectionNeeded;

        /// <summary>
        /// Known editions map to their display names; any other value falls back to the enum's own
        /// name.
        /// </summary>
        private static string FormatEdition(PluginEdition edition)
        {
            return edition switch
            {
                PluginEdition.Trial => "Trial",
                PluginEdition.Premium => "Premium",
                PluginEdition.Enterprise => "Enterprise",
                _ => edition.ToString()
            };
        }
    }
}
