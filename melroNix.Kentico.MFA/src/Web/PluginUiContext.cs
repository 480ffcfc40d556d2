/*
 * Read-only view of a plugin profile for pages, adding a display label for the edition plus trial
 * and database flags.
 */
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Web
{
    public sealed class PluginUiContext
    {
        private readonly IPluginProfile _profile;

        /// <summary>
        /// The profile is not checked for null; a null one fails with NullReferenceException on the
        /// first property read rather than here.
        /// </summary>
        public PluginUiContext(IPluginProfile profile)
        {
            _profile = profile;
        }

        public string PluginName => _profile.PluginName;

        public string PluginVersion => _profile.PluginVersion;

        public string EditionLabel => FormatEdition(_profile.Edition);

        public bool IsTrialEdition => _profile.Edition == PluginEdition.Trial;

        public bool IsDbConnectionNeeded => _profile.IsDbConnectionNeeded;

        private static string FormatEdition(PluginEdition edition)
        {
            switch (edition)
            {
                case PluginEdition.Trial:
                    return "Trial";
                case PluginEdition.Premium:
                    return "Premium";
                case PluginEdition.Enterprise:
                    return "Enterprise";
                default:
                    // Editions outside the three named fall back to the enum's own name.
                    return edition.ToString();
            }
        }
    }
}
