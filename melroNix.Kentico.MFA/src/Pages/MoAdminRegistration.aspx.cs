/*
 * Onboarding page that creates a trial admin account. It checks that the two password fields
 * match, then passes the email, password and phone to the registration use case. On success it
 * stores the email in the session context and sends the browser straight to license activation,
 * rather than to the next onboarding step as the login page does.
 */
using System;
using System.Threading;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    public partial class MoAdminRegistration : MoOnboardingPageBase
    {
        protected global::System.Web.UI.WebControls.TextBox txtName;
        protected global::System.Web.UI.WebControls.TextBox txtEmail;
        protected global::System.Web.UI.WebControls.TextBox txtPhone;
        protected global::System.Web.UI.WebControls.TextBox txtPassword;
        protected global::System.Web.UI.WebControls.TextBox txtConfirmPassword;
        protected global::System.Web.UI.WebControls.Button btnRegister;

        protected override OnboardingPageKind? PageKind => OnboardingPageKind.Registration;

        protected async void btnRegister_Click(object sender, EventArgs e)
        {
            // The match check runs before any service is resolved. It compares the raw text
            // exactly, with no trimming.
            if (txtPassword.Text != txtConfirmPassword.Text)
            {
                NotifyError("Passwords do not match.");
                return;
            }

            var register = GetService<IRegisterTrialAdminUseCase>();
            if (register == null)
            {
                NotifyError("Registration service is unavailable.");
                return;
            }

            // The email is trimmed once and reused, so the registered address and the session
            // address are the same string.
            var email = txtEmail.Text.Trim();
            var result = await register.ExecuteAsync(
                    email,
                    txtPassword.Text,
                    txtPhone.Text.Trim(),
                    CancellationToken.None)
                .ConfigureAwait(true);

            if (!result.Success)
            {
                NotifyError(result.Message ?? "Registration failed.");
                return;
            }

            // The session context is optional; when it does not resolve, the redirect still
            // happens without a stored email.
            GetService<ISessionAdminContext>()?.SetAdminEmail(email);
            NotifySuccess("Account created successfully.");
            MoRedirect.To(Response, PluginContentPaths.LicenseActivationPage);
        }
    }
}
