/*
 * All paths are compile-time constants built by concatenation from ContentRoot, so moving the
 * folder means changing that one value; OnboardingGate takes its redirect targets from these
 * constants.
 */
namespace melroNix.Kentico.ADIntegration.Web
{
    /// <summary>
    /// Virtual paths for plugin Web Forms assets under the folder <c>~/melroNixContent</c>.
    /// </summary>
    public static class PluginContentPaths
    {
        public const string ContentRoot = "~/melroNixContent";

        /// <summary>Plugin log file.</summary>
        public const string LogFile = ContentRoot + "/melroNixLog.log";

        public const string PagesRoot = ContentRoot + "/Pages";
        /// <summary>
        /// Control builds user-control paths under this folder.
        /// </summary>
        public const string ControlsRoot = PagesRoot + "/Controls";
        public const string ImagesRoot = ContentRoot + "/images";
        public const string Logo = ImagesRoot + "/melronix-logo.png";

        public const string AdminLayoutMaster = PagesRoot + "/moAdminLayout.Master";
        public const string OnboardingLayoutMaster = PagesRoot + "/moOnboardingLayout.Master";

        /// <summary>
        /// Onboarding pages, in the order OnboardingGate can route an anonymous visitor: database
        /// selection, then registration or login, then licence activation.
        /// </summary>
        public const string DbSelectionPage = PagesRoot + "/moDbSelection.aspx";
        public const string AdminRegistrationPage = PagesRoot + "/moAdminRegistration.aspx";
        public const string AdminLoginPage = PagesRoot + "/moAdminLogin.aspx";
        public const string LicenseActivationPage = PagesRoot + "/moLicenseActivation.aspx";
        public const string PluginHomePage = PagesRoot + "/moPluginHome.aspx";
        public const string AccountSetupPage = PagesRoot + "/moAccountSetup.aspx";
        public const string TroubleshootPage = PagesRoot + "/moTroubleshoot.aspx";

        /// <summary>
        /// AdConnectionPage is where fully onboarded admins land; DefaultAppPage holds the same
        /// path as a separate literal, so changing one does not change the other.
        /// </summary>
        public const string AdConnectionPage = PagesRoot + "/moAdConnection.aspx";
        public const string DefaultAppPage = PagesRoot + "/moAdConnection.aspx";
        public const string SignInSettingsPage = PagesRoot + "/moSignInSettings.aspx";
        public const string ProfileMappingPage = PagesRoot + "/moProfileMapping.aspx";
        public const string AdLoginPage = PagesRoot + "/moAdLogin.aspx";

        /// <summary>
        /// For example, Control("x.ascx") gives "~/melroNixContent/Pages/Controls/x.ascx". fileName
        /// is appended without any checks.
        /// </summary>
        public static string Control(string fileName) => ControlsRoot + "/" + fileName;
    }
}
