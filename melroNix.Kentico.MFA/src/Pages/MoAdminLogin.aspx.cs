/*
 * Onboarding sign-in page. On every load it decides whether to offer the registration link. On
 * submit it runs the admin login use case, records the admin email in the session context, and
 * moves on to the next onboarding step.
 */
using System;
using System.Threading;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    public partial class MoAdminLogin : MoOnboardingPageBase
    {
        protected global::System.Web.UI.WebControls.TextBox txtEmail;
        protected global::System.Web.UI.WebControls.TextBox txtPassword;
        protected global::System.Web.UI.WebControls.Button btnLogin;
        protected global::System.Web.UI.WebControls.Panel pnlRegisterLink;

        protected void Page_Load(object sender, EventArgs e)
        {
            var settings = GetService<ISettingsRepository>();
            // A non-empty "userid" setting means an account already exists; a null settings
            // repository counts as no account.
            var hasExistingAccount = !String.IsNullOrEmpty(settings?.Get("userid"));
            // The register link appears only for the trial edition with no existing account, and
            // stays hidden when Ui is null.
            pnlRegisterLink.Visible = Ui != null && Ui.IsTrialEdition && !hasExistingAccount;
        }

        protected override OnboardingPageKind? PageKind => OnboardingPageKind.Login;

        protected async void btnLogin_Click(object sender, EventArgs e)
        {
            var login = GetService<IAdminLoginUseCase>();
            if (login == null)
            {
                NotifyError("Login service is unavailable.");
                return;
            }

            // The email is trimmed for both the login and the session, while the password is
            // passed untouched so surrounding spaces stay significant.
            var result = await login.ExecuteAsync(txtEmail.Text.Trim(), txtPassword.Text, CancellationToken.None).ConfigureAwait(true);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Invalid credentials.");
                return;
            }

            // The session email is set only after a successful login, and this step is skipped
            // silently when no session context resolves.
            GetService<ISessionAdminContext>()?.SetAdminEmail(txtEmail.Text.Trim());
            NotifySuccess("Signed in successfully.");
            RedirectToNextOnboardingStep();
        }
    }
}
