/*
 * Admin sign-in step of onboarding: it checks the credentials through the admin login use case,
 * stores the email in the session admin context on success and moves to the next onboarding step.
 * The registration link is shown only for a trial edition when no "userid" setting has been
 * stored.
 */
using System;
using System.Web.UI.WebControls;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public partial class MoAdminLogin : MoOnboardingPageBase
    {
        protected TextBox txtEmail;
        protected TextBox txtPassword;
        protected Button btnLogin;
        protected Panel pnlRegisterLink;

        protected void Page_Load(object sender, EventArgs e)
        {
            var settingsRepo = GetService<ISettingsRepository>();
            // A missing repository or an empty "userid" value both count as not registered.
            var isRegistered = !string.IsNullOrEmpty(settingsRepo?.Get("userid"));
            pnlRegisterLink.Visible = (Ui?.IsTrialEdition ?? false) && !isRegistered;
        }

        protected override OnboardingPageKind? PageKind => OnboardingPageKind.Login;

        protected async void btnLogin_Click(object sender, EventArgs e)
        {
            var useCase = GetService<IAdminLoginUseCase>();
            if (useCase == null)
            {
                NotifyError("Login service is unavailable.");
                return;
            }

            // The email is trimmed and the password is passed as typed.
            var result = await useCase.ExecuteAsync(txtEmail.Text.Trim(), txtPassword.Text, System.Threading.CancellationToken.None).ConfigureAwait(true);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Invalid credentials.");
                return;
            }

            // The session stores the email only after a successful login, using the same trimmed
            // value that was checked.
            GetService<ISessionAdminContext>()?.SetAdminEmail(txtEmail.Text.Trim());
            NotifySuccess("Signed in successfully.");
            RedirectToNextOnboardingStep();
        }
    }
}
