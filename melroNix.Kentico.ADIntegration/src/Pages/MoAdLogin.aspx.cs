/*
 * A standalone form that tries a username and password against the AD login service and, on
 * success, shows the returned profile fields. The page has no layout, so it registers its own
 * notification flush during Init. Every control is null-checked before use, and the profile panel
 * is hidden on first load and at the start of each attempt. It is shown again only after a
 * successful result.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public partial class MoAdLogin : MoPageBase
    {
        protected TextBox txtUsername;
        protected TextBox txtPassword;
        protected Button btnLogin;
        protected Panel pnlProfile;
        protected Literal litUsername;
        protected Literal litEmail;
        protected Literal litFirstName;
        protected Literal litLastName;

        /// <summary>
        /// The page has no layout: it shows its notifications itself.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            UiNotificationHelper.FlushOnPreRenderComplete(this);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postbacks the panel's visibility comes from view state; the login handler hides
            // it itself.
            if (!IsPostBack && pnlProfile != null)
            {
                pnlProfile.Visible = false;
            }
        }

        protected async void btnLogin_Click(object sender, EventArgs e)
        {
            // Hiding the panel first means a failed attempt never leaves the previous user's
            // profile on screen.
            if (pnlProfile != null)
            {
                pnlProfile.Visible = false;
            }

            var loginService = GetService<IAdLoginService>();
            if (loginService == null)
            {
                NotifyError("AD login service is unavailable. Ensure the melroNix plugin module is loaded.");
                return;
            }

            // The username is trimmed, but the password is passed exactly as typed.
            var username = txtUsername != null ? txtUsername.Text.Trim() : string.Empty;
            var password = txtPassword != null ? txtPassword.Text : string.Empty;

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                NotifyError("Username and password are required.");
                return;
            }

            var result = await loginService.LoginAsync(username, password, System.Threading.CancellationToken.None).ConfigureAwait(true);

            // The password box is cleared after the call, whether the login succeeds or fails.
            if (txtPassword != null)
            {
                txtPassword.Text = string.Empty;
            }

            // A null result is treated as a failure and uses the default message.
            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "AD login failed.");
                return;
            }

            NotifySuccess(result.Message ?? "AD login successful.");
            BindProfile(result);
        }

        /// <summary>
        /// Each field is HTML-encoded before it goes into a Literal, and a blank value is shown as
        /// an em dash. The panel is made visible only after all fields are set.
        /// </summary>
        private void BindProfile(AdLoginResult result)
        {
            if (pnlProfile == null || result == null)
            {
                return;
            }

            if (litUsername != null)
            {
                litUsername.Text = string.IsNullOrWhiteSpace(result.Username)
                    ? "—"
                    : HttpUtility.HtmlEncode(result.Username);
            }

            if (litEmail != null)
            {
                litEmail.Text = string.IsNullOrWhiteSpace(result.Email)
                    ? "—"
                    : HttpUtility.HtmlEncode(result.Email);
            }

            if (litFirstName != null)
            {
                litFirstName.Text = string.IsNullOrWhiteSpace(result.FirstName)
                    ? "—"
                    : HttpUtility.HtmlEncode(result.FirstName);
            }

            if (litLastName != null)
            {
                litLastName.Text = string.IsNullOrWhiteSpace(result.LastName)
                    ? "—"
                    : HttpUtility.HtmlEncode(result.LastName);
            }

            pnlProfile.Visible = true;
        }
    }
}
