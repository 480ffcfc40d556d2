// Stand-in for Kentico CMS (not available): code-behind of Kentico's sign-in page, CMSPages/logon.aspx.
// Checks the name and password against the user store, which raises SecurityEvents.Authenticate; unless
// a handler redirected, signs the user in and returns to ReturnUrl. Shows the message of a ?moerror= code.
using System;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using CMS.Helpers;
using CMS.Membership;

namespace CMSPages
{
    public class Logon : Page
    {
        protected TextBox UserName;
        protected TextBox Password;
        protected Button LogonButton;
        protected Label Message;

        protected void Page_Load(object sender, EventArgs e)
        {
            var error = QueryHelper.GetString("moerror", null);
            if (!IsPostBack && !string.IsNullOrEmpty(error))
                ShowMessage(QueryHelper.GetString("message", null) ?? ErrorMessage(error));
        }

        protected void LogonButton_Click(object sender, EventArgs e)
        {
            var user = AuthenticationHelper.AuthenticateUser(UserName.Text.Trim(), Password.Text);
            // Mono clears IsRequestBeingRedirected once Redirect returns; the location stays.
            if (!string.IsNullOrEmpty(Response.RedirectLocation))
            {
                Context.ApplicationInstance.CompleteRequest();
                return;
            }

            if (user == null)
            {
                ShowMessage("Your sign-in attempt was not successful. Please try again.");
                return;
            }

            AuthenticationHelper.AuthenticateUser(user.UserName, false);
            Response.Redirect(FormsAuthentication.GetRedirectUrl(user.UserName, false), false);
            Context.ApplicationInstance.CompleteRequest();
        }

        private void ShowMessage(string text)
        {
            Message.Text = text;
            Message.Visible = true;
        }

        /// <summary>The moerror codes the plug-ins send back to the sign-in page.</summary>
        private static string ErrorMessage(string code)
        {
            switch (code)
            {
                case "LCF_FAILED":
                    return "Sign-in is blocked: the two-factor licence is not valid. Contact your administrator.";
                case "username_not_found":
                    return "The user signing in could not be found. Please sign in again.";
                case "tfa_disabled":
                    return "Two-factor authentication is disabled.";
                default:
                    return "Sign-in failed. Please try again.";
            }
        }
    }
}
