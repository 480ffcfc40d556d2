/*
 * Drives one OTP method row, SMS or email, on the admin dashboard; subclasses supply the method
 * key, the controls and how a send request is built. State between postbacks lives in two hidden
 * fields: the key of the expanded panel and the OTP transaction id. The first load binds the row
 * from the TFA service, while postbacks reapply the open state and reshow the code-entry panels
 * when a transaction is pending. Sending stores a transaction id, validating with it configures
 * the method, and the enable toggle takes effect only for a configured method.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Pages
{
    /// <summary>
    /// Shared dashboard UI for SMS and Email OTP method rows.
    /// </summary>
    public abstract class MoOtpChannelAdminPage : MoDashboardPageBase
    {
        /// <summary>
        /// Compared ordinally with the OTP constants in BuildValidateRequest, and
        /// case-insensitively with the expanded-panel field.
        /// </summary>
        protected abstract string MethodKey { get; }

        protected abstract string SidebarPageKey { get; }

        protected abstract Panel ConfiguredBadgePanel { get; }

        protected abstract CheckBox EnableToggle { get; }

        protected abstract HtmlControl MethodRow { get; }

        protected abstract HtmlControl MethodPanel { get; }

        protected abstract TextBox DestinationTextBox { get; }

        protected abstract TextBox OtpCodeTextBox { get; }

        protected abstract Panel OtpVerifyPanel { get; }

        protected abstract Panel OtpSentPanel { get; }

        protected abstract HiddenField ExpandedMethodField { get; }

        protected abstract HiddenField OtpTxnIdField { get; }

        protected abstract TfaSendOtpRequest BuildSendRequest(string destination);

        protected override void OnLoad(EventArgs e)
        {
            SetSidebarActivePage(SidebarPageKey);
            GetService<ITfaService>()?.EnsureSiteSettings(PluginConstants.DefaultSiteId);

            if (!IsPostBack)
            {
                BindRow();
            }
            else
            {
                // OnLoad runs before postback event handlers, so the open state and the OTP panels
                // are rebuilt from the hidden fields before any click handler changes them.
                ApplyExpandedPanel();
                RestoreOtpEntryPanels();
            }

            // base.OnLoad raises the Load event, so any Load handlers run after the row is bound.
            base.OnLoad(e);
        }

        protected void ConfigureMethod_Click(object sender, EventArgs e)
        {
            // Clearing the transaction id and hiding both OTP panels makes the admin start with a
            // fresh send.
            ExpandedMethodField.Value = MethodKey;
            OtpTxnIdField.Value = string.Empty;
            OtpVerifyPanel.Visible = false;
            OtpSentPanel.Visible = false;
            ApplyExpandedPanel();
        }

        protected async void SendOtp_Click(object sender, EventArgs e)
        {
            // The expanded key is set before any check, so the panel is marked open on every error
            // path that reapplies it.
            ExpandedMethodField.Value = MethodKey;
            var destination = DestinationTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(destination))
            {
                NotifyError(DestinationRequiredMessage);
                ApplyExpandedPanel();
                return;
            }

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // ConfigureAwait(true) resumes on the request context, which the control updates below
            // depend on.
            var result = await tfaService.SendOtpAsync(BuildSendRequest(destination)).ConfigureAwait(true);

            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Failed to send OTP.");
                ApplyExpandedPanel();
                return;
            }

            // The stored transaction id ties the later validate request to this send.
            OtpTxnIdField.Value = result.TransactionId ?? string.Empty;
            OtpSentPanel.Visible = true;
            OtpVerifyPanel.Visible = true;
            NotifySuccess(result.Message ?? "OTP sent.");
            ApplyExpandedPanel();
        }

        protected async void ValidateAdminOtp_Click(object sender, EventArgs e)
        {
            ExpandedMethodField.Value = MethodKey;
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            var result = await tfaService.ValidateOtpAsync(BuildValidateRequest()).ConfigureAwait(true);

            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Verification failed.");
                // A failed code keeps the entry panels visible, so the admin can retry without
                // sending again.
                RestoreOtpEntryPanels();
                ApplyExpandedPanel();
                return;
            }

            // On success the panel collapses and the transaction is dropped before rebinding shows
            // the configured badge.
            ExpandedMethodField.Value = string.Empty;
            OtpTxnIdField.Value = string.Empty;
            NotifySuccess(result.Message ?? "Method configured.");
            BindRow();
        }

        protected void CloseMethodPanel_Click(object sender, EventArgs e)
        {
            ExpandedMethodField.Value = string.Empty;
            OtpTxnIdField.Value = string.Empty;
            ApplyExpandedPanel();
        }

        protected void MethodEnableChanged(object sender, EventArgs e)
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // An unconfigured method has its toggle reset to unchecked, and nothing is saved.
            if (!tfaService.IsMethodConfigured(MethodKey))
            {
                EnableToggle.Checked = false;
                NotifyWarning("Configure the method before enabling it.");
                return;
            }

            tfaService.SetMethodEnabled(MethodKey, EnableToggle.Checked);
            NotifySuccess("Method enablement updated.");
            BindRow();
        }

        protected virtual string DestinationRequiredMessage => "Destination is required.";

        /// <summary>
        /// Builds an admin-flow request. For the email method a blank destination falls back to the
        /// signed-in admin's email. Any key other than the email key puts the destination in Phone,
        /// so a blank SMS destination stays blank.
        /// </summary>
        protected virtual TfaValidateOtpRequest BuildValidateRequest()
        {
            var session = GetService<ISessionAdminContext>();
            var request = new TfaValidateOtpRequest
            {
                Flow = TfaValidationFlow.Admin,
                MethodKey = MethodKey,
                Code = OtpCodeTextBox.Text?.Trim(),
                TransactionId = OtpTxnIdField.Value?.Trim()
            };

            var destination = DestinationTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(destination) && string.Equals(MethodKey, PluginConstants.OtpOverEmailKey))
            {
                destination = session?.AdminEmail?.Trim();
            }

            if (string.Equals(MethodKey, PluginConstants.OtpOverEmailKey))
            {
                request.Email = destination;
            }
            else
            {
                request.Phone = destination;
            }

            return request;
        }

        private void BindRow()
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                return;
            }

            var configured = tfaService.IsMethodConfigured(MethodKey);
            ConfiguredBadgePanel.Visible = configured;
            // An unconfigured method shows a disabled, unchecked toggle, whatever its stored
            // enabled flag.
            EnableToggle.Enabled = configured;
            EnableToggle.Checked = configured && tfaService.IsMethodEnabled(MethodKey);
            ApplyExpandedPanel();
        }

        private void ApplyExpandedPanel()
        {
            // A null field value compares unequal, so the panel renders closed.
            var expanded = string.Equals(
                ExpandedMethodField.Value,
                MethodKey,
                StringComparison.OrdinalIgnoreCase);

            // The null checks allow subclasses to return no row or panel control.
            if (MethodRow != null)
            {
                MethodRow.Attributes["class"] = expanded ? "mo-method-row mo-method-panel-open" : "mo-method-row";
            }

            if (MethodPanel != null)
            {
                MethodPanel.Attributes["class"] = expanded ? "mo-method-panel mo-method-panel-open" : "mo-method-panel";
            }
        }

        /// <summary>
        /// Only shows panels, never hides them, and only when this row is expanded and a
        /// transaction id is present.
        /// </summary>
        private void RestoreOtpEntryPanels()
        {
            if (!string.Equals(ExpandedMethodField.Value, MethodKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(OtpTxnIdField?.Value))
            {
                OtpSentPanel.Visible = true;
                OtpVerifyPanel.Visible = true;
            }
        }
    }
}
