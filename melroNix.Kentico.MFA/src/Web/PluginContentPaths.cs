/*
 * Lists the app-relative paths of the plugin's content folder, pages, master pages, controls, log
 * file and logo, each built by concatenating constants onto ContentRoot so changing the root moves
 * them all.
 */
namespace melroNix.Kentico.MFA.Web
{
    public static class PluginContentPaths
    {
        /// <summary>
        /// The "~/" prefix is what MoRedirect turns into an absolute path under the application
        /// path before redirecting.
        /// </summary>
        public const string ContentRoot = "~/melroNixKenticoMFAContent";
        public const string LogFile = ContentRoot + "/melroNixLog.log";
        public const string PagesRoot = ContentRoot + "/Pages";
        public const string ControlsRoot = PagesRoot + "/Controls";
        public const string ImagesRoot = ContentRoot + "/images";
        public const string Logo = ImagesRoot + "/melronix-logo.png";

        public const string AdminLayoutMaster = PagesRoot + "/moAdminLayout.Master";
        public const string OnboardingLayoutMaster = PagesRoot + "/moOnboardingLayout.Master";

        /// <summary>
        /// OnboardingGate routes to the database selection, registration, login and activation
        /// pages below according to the onboarding tier.
        /// </summary>
        public const string DbSelectionPage = PagesRoot + "/moDbSelection.aspx";
        public const string AdminRegistrationPage = PagesRoot + "/moAdminRegistration.aspx";
        public const string AdminLoginPage = PagesRoot + "/moAdminLogin.aspx";
        public const string LicenseActivationPage = PagesRoot + "/moLicenseActivation.aspx";
        public const string AuthenticatorAppPage = PagesRoot + "/moAuthenticatorApp.aspx";
        /// <summary>
        /// PluginHomePage points at the same file as AuthenticatorAppPage, so redirects to home
        /// land on the authenticator app page.
        /// </summary>
        public const string PluginHomePage = PagesRoot + "/moAuthenticatorApp.aspx";
        public const string AccountSetupPage = PagesRoot + "/moAccountSetup.aspx";
        public const string TroubleshootPage = PagesRoot + "/moTroubleshoot.aspx";
        public const string OtpOverEmailPage = PagesRoot + "/moOTPOverEmail.aspx";
        public const string OtpOverSmsPage = PagesRoot + "/moOTPOverSMS.aspx";
        public const string TfaSettingsPage = PagesRoot + "/moTfaSettings.aspx";
        public const string ConfigureTfaPage = PagesRoot + "/moConfigureTfa.aspx";
        public const string TfaValidationPage = PagesRoot + "/moTfaValidation.aspx";

        /// <summary>
        /// Joins a file name onto the controls folder, e.g. "x.ascx" gives
        /// "~/melroNixKenticoMFAContent/Pages/Controls/x.ascx". fileName is used as given.
        /// </summary>
        public static string Control(string fileName)
        {
            return $"{ControlsRoot}/{fileName}";
        }
    }
}
