/*
 * Admin page for the text-message OTP method. It gives the MoOtpChannelAdminPage base class the
 * phone-number controls, method key, sidebar key and required-phone message. Send requests use the
 * admin flow with the destination in Phone. Unlike the email page, it does not pre-fill the
 * destination.
 */
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Pages
{
    public class MoOtpOverSms : MoOtpChannelAdminPage
    {
        protected System.Web.UI.WebControls.HiddenField hidExpandedMethod;
        protected System.Web.UI.WebControls.HiddenField hidOtpTxnId;
        protected System.Web.UI.HtmlControls.HtmlControl rowSmsOtp;
        protected System.Web.UI.HtmlControls.HtmlControl panelSmsOtp;
        protected System.Web.UI.WebControls.Panel pnlConfigured;
        protected System.Web.UI.WebControls.CheckBox chkEnable;
        protected System.Web.UI.WebControls.TextBox txtPhone;
        protected System.Web.UI.WebControls.Panel pnlOtpSent;
        protected System.Web.UI.WebControls.Panel pnlOtpVerify;
        protected System.Web.UI.WebControls.TextBox txtOtpCode;

        /// <summary>
        /// Both keys identify this page to the base class: the shared method key and the sidebar
        /// entry.
        /// </summary>
        protected override string MethodKey => PluginConstants.OtpOverSmsKey;
        protected override string SidebarPageKey => "otpSms";

        protected override System.Web.UI.WebControls.Panel ConfiguredBadgePanel => pnlConfigured;
        protected override System.Web.UI.WebControls.CheckBox EnableToggle => chkEnable;
        protected override System.Web.UI.HtmlControls.HtmlControl MethodRow => rowSmsOtp;
        protected override System.Web.UI.HtmlControls.HtmlControl MethodPanel => panelSmsOtp;
        protected override System.Web.UI.WebControls.TextBox DestinationTextBox => txtPhone;
        protected override System.Web.UI.WebControls.TextBox OtpCodeTextBox => txtOtpCode;
        protected override System.Web.UI.WebControls.Panel OtpVerifyPanel => pnlOtpVerify;
        protected override System.Web.UI.WebControls.Panel OtpSentPanel => pnlOtpSent;
        protected override System.Web.UI.WebControls.HiddenField ExpandedMethodField => hidExpandedMethod;
        protected override System.Web.UI.WebControls.HiddenField OtpTxnIdField => hidOtpTxnId;
        protected override string DestinationRequiredMessage => "Phone number is required.";

        /// <summary>
        /// The destination goes into Phone; Email is left unset.
        /// </summary>
        protected override TfaSendOtpRequest BuildSendRequest(string destination)
        {
            return new TfaSendOtpRequest
            {
                Flow = TfaValidationFlow.Admin,
                MethodKey = MethodKey,
                Phone = destination
            };
        }
    }
}
