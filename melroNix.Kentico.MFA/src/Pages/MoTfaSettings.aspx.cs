/*
 * Admin page for the site integration settings: the post-MFA endpoint and the session key names
 * under which the pending user's id, username, email and phone are read. Each load makes sure site
 * settings exist. The first load fills the five boxes from the TFA service, and Save sends all
 * five back and reports the service's result.
 */
using System;
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    public class MoTfaSettings : MoDashboardPageBase
    {
        protected System.Web.UI.WebControls.TextBox txtPostMfaEndpoint;
        protected System.Web.UI.WebControls.TextBox txtUserIdKey;
        protected System.Web.UI.WebControls.TextBox txtUsernameKey;
        protected System.Web.UI.WebControls.TextBox txtEmailKey;
        protected System.Web.UI.WebControls.TextBox txtPhoneKey;

        private int SiteId => PluginConstants.DefaultSiteId;

        protected void Page_Load(object sender, EventArgs e)
        {
            SetSidebarActivePage("tfaSettings");
            var tfaService = GetService<ITfaService>();
            tfaService?.EnsureSiteSettings(SiteId);

            if (!IsPostBack)
            {
                // Binding only on the first load keeps whatever the admin typed across postbacks.
                BindSettings();
            }
        }

        protected void Save_Click(object sender, EventArgs e)
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // The values go to the service exactly as typed, without trimming.
            var result = tfaService.UpdateSiteIntegrationSettings(SiteId, new TfaSiteIntegrationSettings
            {
                PostMfaEndpoint = txtPostMfaEndpoint.Text,
                PendingUserIdKey = txtUserIdKey.Text,
                PendingUserNameKey = txtUsernameKey.Text,
                PendingUserEmailKey = txtEmailKey.Text,
                PendingUserPhoneKey = txtPhoneKey.Text
            });

            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Unable to save settings.");
                return;
            }

            // The service's own message is shown when present, else a default.
            NotifySuccess(result.Message ?? "2FA settings saved.");
        }

        private void BindSettings()
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                return;
            }

            var settings = tfaService.GetSiteIntegrationSettings(SiteId);
            // Null settings values appear as empty boxes.
            txtPostMfaEndpoint.Text = settings.PostMfaEndpoint ?? string.Empty;
            txtUserIdKey.Text = settings.PendingUserIdKey ?? string.Empty;
            txtUsernameKey.Text = settings.PendingUserNameKey ?? string.Empty;
            txtEmailKey.Text = settings.PendingUserEmailKey ?? string.Empty;
            txtPhoneKey.Text = settings.PendingUserPhoneKey ?? string.Empty;
        }
    }
}
