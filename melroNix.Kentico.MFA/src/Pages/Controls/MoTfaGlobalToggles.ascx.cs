/*
 * Code-behind for two check boxes tied to the TFA service. On first load it reads the user and
 * admin switches into the boxes. Each box's change handler writes that box's new state back and
 * confirms it. Every call uses the default site ID and resolves the service afresh.
 */
using System;
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages.Controls
{
    /// <summary>
    /// Switches for two-factor sign-in of users and of admins, shown in the admin layout.
    /// </summary>
    public partial class MoTfaGlobalToggles : UserControl
    {
        protected global::System.Web.UI.WebControls.CheckBox chkTfaEnabled;
        protected global::System.Web.UI.WebControls.CheckBox chkAdminTfaEnabled;

        /// <summary>
        /// Both switches read and write site 0, like the dashboard pages.
        /// </summary>
        private int SiteId => PluginConstants.DefaultSiteId;

        protected void Page_Load(object sender, EventArgs e)
        {
            var tfaService = PluginServiceScope.Resolve<ITfaService>();
            // On postback the boxes keep their posted state, so only the first load reads from the
            // service. If the service cannot be resolved, both boxes keep their markup default.
            if (IsPostBack || tfaService == null)
            {
                return;
            }

            chkTfaEnabled.Checked = tfaService.IsTfaEnabled(SiteId);
            chkAdminTfaEnabled.Checked = tfaService.IsTfaEnabledForAdmins(SiteId);
        }

        protected void TfaEnabledChanged(object sender, EventArgs e)
        {
            var tfaService = PluginServiceScope.Resolve<ITfaService>();
            if (tfaService == null)
            {
                UiNotificationHelper.Error("TFA service is unavailable.");
                return;
            }

            // The box's Checked value after postback is what gets stored. The two switches are
            // saved independently, so changing one leaves the other as it was.
            tfaService.SetGlobalTfaEnabled(SiteId, chkTfaEnabled.Checked);
            UiNotificationHelper.Success(chkTfaEnabled.Checked
                ? "Two-factor sign-in enabled for users."
                : "Two-factor sign-in disabled for users.");
        }

        protected void AdminTfaEnabledChanged(object sender, EventArgs e)
        {
            var tfaService = PluginServiceScope.Resolve<ITfaService>();
            if (tfaService == null)
            {
                UiNotificationHelper.Error("TFA service is unavailable.");
                return;
            }

            tfaService.SetAdminTfaEnabled(SiteId, chkAdminTfaEnabled.Checked);
            UiNotificationHelper.Success(chkAdminTfaEnabled.Checked
                ? "Two-factor sign-in enabled for admins."
                : "Two-factor sign-in disabled for admins.");
        }
    }
}
