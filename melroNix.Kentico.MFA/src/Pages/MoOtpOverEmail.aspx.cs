/*
 * Admin page for the email OTP method. It gives the MoOtpChannelAdminPage base class this page's
 * controls, method key, sidebar key and required-address message through the overridden
 * properties. It also builds send requests for the admin flow with the destination in Email. On
 * first render, the signed-in admin's email address is pre-filled when one is available.
 */
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using System;

namespace melroNix.Kentico.MFA.Pages
{
    public class MoOtpOverEmail : MoOtpChannelAdminPage
    {
        protected System.Web.UI.WebControls.HiddenField hidExpandedMethod;
        protected System.Web.UI.WebControls.HiddenField hidOtpTxnId;
        protected System.Web.UI.HtmlControls.HtmlControl rowEmailOtp;
        protected System.Web.UI.HtmlControls.HtmlControl panelEmailOtp;
        protected System.Web.UI.WebControls.Panel pnlConfigured;
        protected System.Web.UI.WebControls.CheckBox chkEnable;
        protected System.Web.UI.WebControls.TextBox txtEmail;
        protected System.Web.UI.WebControls.Panel pnlOtpSent;
        protected System.Web.UI.WebControls.Panel pnlOtpVerify;
        protected System.Web.UI.WebControls.TextBox txtOtpCode;

        /// <summary>
        /// Both keys identify this page to the base class: the shared method key and the sidebar
        /// entry.
        /// </summary>
        protected override string MethodKey => PluginConstants.OtpOverEmailKey;
        protected override string SidebarPageKey => "otpEmail";

        protected override System.Web.UI.WebControls.Panel ConfiguredBadgePanel => pnlConfigured;
        protected override System.Web.UI.WebControls.CheckBox EnableToggle => chkEnable;
        protected override System.Web.UI.HtmlControls.HtmlControl MethodRow => rowEmailOtp;
        protected override System.Web.UI.HtmlControls.HtmlControl MethodPanel => panelEmailOtp;
        protected override System.Web.UI.WebControls.TextBox DestinationTextBox => txtEmail;
        protected override System.Web.UI.WebControls.TextBox OtpCodeTextBox => txtOtpCode;
        protected override System.Web.UI.WebControls.Panel OtpVerifyPanel => pnlOtpVerify;
        protected override System.Web.UI.WebControls.Panel OtpSentPanel => pnlOtpSent;
        protected override System.Web.UI.WebControls.HiddenField ExpandedMethodField => hidExpandedMethod;
        protected override System.Web.UI.WebControls.HiddenField OtpTxnIdField => hidOtpTxnId;
        protected override string DestinationRequiredMessage => "Email address is required.";

        /// <summary>
        /// The admin address is filled in before base.OnLoad runs. This happens on first render
        /// only, so a postback keeps what the admin typed, and a blank address leaves the box
        /// unchanged.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!IsPostBack)
            {
                var session = GetService<ISessionAdminContext>();
                if (!string.IsNullOrWhiteSpace(session?.AdminEmail))
                    txtEmail.Text = session.AdminEmail;
            }

            base.OnLoad(e);
        }

        /// <summary>
        /// The destination goes into Email; Phone is left unset.
        /// </summary>
        protected override TfaSendOtpRequest BuildSendRequest(string destination)
        {
            return new TfaSendOtpRequest
            {
                Flow = TfaValidationFlow.Admin,
                MethodKey = MethodKey,
                Email = destination
            };
        }
    }
}
