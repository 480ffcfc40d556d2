/*
 * Admin page for setting up and switching on two authenticator methods, identified by the Google
 * and Microsoft keys. Each method has a row with a collapsible panel. The open panel is remembered
 * across postbacks in hidExpandedMethod and reapplied as CSS classes by ApplyExpandedPanels. The
 * configure button starts an admin setup and shows a QR image and manual key. The validate button
 * checks the typed code and rebinds the rows on success. The enable checkbox can only switch on a
 * method that is already configured. Button handlers read the method key from CommandArgument, and
 * ITfaService is resolved afresh in each handler.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Results;

namespace melroNix.Kentico.MFA.Pages
{
    public partial class MoAuthenticatorApp : MoDashboardPageBase
    {
        protected global::System.Web.UI.WebControls.HiddenField hidTfaFlow;
        protected global::System.Web.UI.WebControls.HiddenField hidTfaMethod;
        /// <summary>
        /// Holds the key of the open method panel, and an empty value means every panel is
        /// collapsed. Because a hidden field posts back, the open state survives round trips.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hidExpandedMethod;

        protected global::System.Web.UI.HtmlControls.HtmlControl rowGoogle;
        protected global::System.Web.UI.HtmlControls.HtmlControl panelGoogle;
        protected global::System.Web.UI.WebControls.Panel pnlGoogleConfigured;
        protected global::System.Web.UI.WebControls.CheckBox chkEnableGoogle;
        protected global::System.Web.UI.WebControls.Image imgGoogleQr;
        protected global::System.Web.UI.WebControls.Literal litGoogleManualKey;
        protected global::System.Web.UI.WebControls.TextBox txtGoogleCode;

        protected global::System.Web.UI.HtmlControls.HtmlControl rowMicrosoft;
        protected global::System.Web.UI.HtmlControls.HtmlControl panelMicrosoft;
        protected global::System.Web.UI.WebControls.Panel pnlMicrosoftConfigured;
        protected global::System.Web.UI.WebControls.CheckBox chkEnableMicrosoft;
        protected global::System.Web.UI.WebControls.Image imgMicrosoftQr;
        protected global::System.Web.UI.WebControls.Literal litMicrosoftManualKey;
        protected global::System.Web.UI.WebControls.TextBox txtMicrosoftCode;

        /// <summary>
        /// Site-level settings are always ensured for the single default site id.
        /// </summary>
        private int SiteId => PluginConstants.DefaultSiteId;

        protected void Page_Load(object sender, EventArgs e)
        {
            SetSidebarActivePage("authenticatorApp");
            var tfaService = GetService<ITfaService>();
            // Site settings are ensured on every request, including postbacks, before any handler
            // reads method state.
            tfaService?.EnsureSiteSettings(SiteId);

            if (!IsPostBack)
            {
                BindMethodRows();
            }
            else
            {
                // On a postback the panel classes are rebuilt from the hidden field, so the panel
                // that was open stays open; row data is rebound only by the handlers that need it.
                ApplyExpandedPanels();
            }
        }

        protected void ConfigureMethod_Click(object sender, EventArgs e)
        {
            // A sender without a CommandArgument yields an empty key, and the handler then does
            // nothing.
            var methodKey = GetMethodKeyFromSender(sender);
            if (string.IsNullOrEmpty(methodKey))
            {
                return;
            }

            hidExpandedMethod.Value = methodKey;
            hidTfaMethod.Value = methodKey;

            try
            {
                // Start TFA admin setup and render QR.
                var tfaService = GetService<ITfaService>();
                // The setup call is the same for both methods and always uses the Admin flow; the
                // method key only decides which controls receive the QR image and secret.
                var setup = tfaService?.BeginAuthenticatorSetup(TfaValidationFlow.Admin);
                // A setup without a QR URL counts as a failure even when an object came back, and
                // its message is used when present.
                if (setup == null || string.IsNullOrEmpty(setup.QrCodeImageUrl))
                {
                    NotifyError(setup?.Message ?? "Unable to start authenticator setup.");
                    return;
                }

                BindSetupUi(methodKey, setup);
                ApplyExpandedPanels();
            }
            catch (Exception ex)
            {
                NotifyError("Unable to start authenticator setup: " + ex.Message);
            }
        }

        protected async void ValidateAdminTotp_Click(object sender, EventArgs e)
        {
            var methodKey = GetMethodKeyFromSender(sender);
            if (string.IsNullOrEmpty(methodKey))
            {
                return;
            }

            // The code comes from the text box that belongs to the chosen method; whitespace-only
            // input counts as empty.
            var code = GetCodeForMethod(methodKey);
            if (string.IsNullOrWhiteSpace(code))
            {
                NotifyError("Enter the verification passcode.");
                // Reapplying keeps the panel open so the admin can type the code again.
                ApplyExpandedPanels();
                return;
            }

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            var result = await tfaService.ValidateTotpAsync(new TfaValidateRequest
            {
                Flow = TfaValidationFlow.Admin,
                MethodKey = methodKey,
                Code = code
            }).ConfigureAwait(true);

            // A null result is handled like a failed one, and the method's panel is kept open for
            // another attempt.
            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Verification failed.");
                hidExpandedMethod.Value = methodKey;
                ApplyExpandedPanels();
                return;
            }

            // Success collapses every panel first, so that the ApplyExpandedPanels call inside
            // BindMethodRows renders them all closed alongside the refreshed configured and
            // enabled state.
            hidExpandedMethod.Value = string.Empty;
            NotifySuccess(result.Message ?? "Method configured.");
            BindMethodRows();
        }

        protected void CloseMethodPanel_Click(object sender, EventArgs e)
        {
            hidExpandedMethod.Value = string.Empty;
            ApplyExpandedPanels();
        }

        protected void MethodEnableChanged(object sender, EventArgs e)
        {
            if (!(sender is CheckBox checkBox))
            {
                return;
            }

            // The method is chosen by whether the checkbox ID contains "Google" in any casing; any
            // other ID maps to the Microsoft key.
            var methodKey = checkBox.ID.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0
                ? PluginConstants.GoogleAuthenticatorKey
                : PluginConstants.MicrosoftAuthenticatorKey;

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // For an unconfigured method the box is forced back to unchecked and nothing is saved.
            if (!tfaService.IsMethodConfigured(methodKey))
            {
                checkBox.Checked = false;
                NotifyWarning("Configure the method before enabling it.");
                return;
            }

            tfaService.SetMethodEnabled(methodKey, checkBox.Checked);
            NotifySuccess("Method enablement updated.");
            BindMethodRows();
        }

        private void BindMethodRows()
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                return;
            }

            BindRow(PluginConstants.GoogleAuthenticatorKey, pnlGoogleConfigured, chkEnableGoogle, tfaService);
            BindRow(PluginConstants.MicrosoftAuthenticatorKey, pnlMicrosoftConfigured, chkEnableMicrosoft, tfaService);
            ApplyExpandedPanels();
        }

        private static void BindRow(
            string methodKey,
            global::System.Web.UI.WebControls.Panel configuredBadge,
            global::System.Web.UI.WebControls.CheckBox enableToggle,
            ITfaService service)
        {
            // The toggle is usable only once the method is configured. It is ticked only when the
            // method is both configured and enabled, so an enabled flag on an unconfigured method
            // shows as unticked.
            var configured = service.IsMethodConfigured(methodKey);
            configuredBadge.Visible = configured;
            enableToggle.Enabled = configured;
            enableToggle.Checked = configured && service.IsMethodEnabled(methodKey);
        }

        private void BindSetupUi(string methodKey, AuthenticatorSetupViewModel setup)
        {
            // Any key other than the Google key, compared case-insensitively, fills the Microsoft
            // controls.
            if (string.Equals(methodKey, PluginConstants.GoogleAuthenticatorKey, StringComparison.OrdinalIgnoreCase))
            {
                imgGoogleQr.ImageUrl = setup.QrCodeImageUrl;
                imgGoogleQr.Visible = !string.IsNullOrEmpty(setup.QrCodeImageUrl);
                // The manual key is HTML-encoded before being wrapped in markup, because a Literal
                // writes its text out raw.
                litGoogleManualKey.Text = "<div class=\"mo-method-secret-box\">" + Server.HtmlEncode(setup.ManualEntryKey) + "</div>";
            }
            else
            {
                imgMicrosoftQr.ImageUrl = setup.QrCodeImageUrl;
                imgMicrosoftQr.Visible = !string.IsNullOrEmpty(setup.QrCodeImageUrl);
                litMicrosoftManualKey.Text = "<div class=\"mo-method-secret-box\">" + Server.HtmlEncode(setup.ManualEntryKey) + "</div>";
            }
        }

        private void ApplyExpandedPanels()
        {
            var expanded = hidExpandedMethod.Value ?? string.Empty;
            SetRowExpanded(rowGoogle, panelGoogle, PluginConstants.GoogleAuthenticatorKey, expanded);
            SetRowExpanded(rowMicrosoft, panelMicrosoft, PluginConstants.MicrosoftAuthenticatorKey, expanded);
        }

        private static void SetRowExpanded(HtmlControl row, HtmlControl panel, string methodKey, string expandedMethod)
        {
            // Example: an empty expandedMethod matches neither key, so both rows and panels get
            // their plain classes.
            var expanded = string.Equals(expandedMethod, methodKey, StringComparison.OrdinalIgnoreCase);
            // Null rows or panels are skipped without error.
            if (row != null)
            {
                row.Attributes["class"] = expanded
                    ? "mo-method-row mo-method-panel-open"
                    : "mo-method-row";
            }

            if (panel != null)
            {
                panel.Attributes["class"] = expanded
                    ? "mo-method-panel mo-method-panel-open"
                    : "mo-method-panel";
            }
        }

        private string GetCodeForMethod(string methodKey)
        {
            // This uses the same split as BindSetupUi: the Google key selects the Google box, and
            // anything else selects the Microsoft box.
            return string.Equals(methodKey, PluginConstants.GoogleAuthenticatorKey, StringComparison.OrdinalIgnoreCase)
                ? txtGoogleCode.Text
                : txtMicrosoftCode.Text;
        }

        private static string GetMethodKeyFromSender(object sender)
        {
            // A sender that is not an IButtonControl, or a null CommandArgument, gives an empty
            // string, which callers treat as nothing to do.
            return (sender as IButtonControl)?.CommandArgument ?? string.Empty;
        }

    }
}
