/*
 * Lets a signed-in end user register a second factor: an authenticator app (two variants), a code
 * sent by email, or a code sent by text message. Once a code checks out, the page redirects to the
 * validation page. Each method has its own panel. The method that is open and any pending OTP
 * transaction ids are kept in hidden fields so they survive postbacks, and ApplyExpandedPanels
 * rebuilds the setup-panel visibility from those fields. Every handler resolves ITfaService when
 * it runs and tags its request with the end-user configuration flow. Verifying an emailed or
 * texted code needs the transaction id saved by an earlier successful send.
 */
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Web;
using System;
using System.Web.UI.WebControls;

namespace melroNix.Kentico.MFA.Pages
{
    public class MoConfigureTfa : MoEndUserTfaPageBase
    {
        /// <summary>
        /// Context for the current end user. Page_Load loads it, and the OTP handlers load it
        /// again. PrefillContactFields reads its Email and Phone.
        /// </summary>
        private EndUserTfaContext _ctx;

        /// <summary>
        /// Key of the method whose setup panel is open. A value matching no method key leaves every
        /// setup panel hidden.
        /// </summary>
        protected HiddenField hidExpandedMethod;
        /// <summary>
        /// Transaction id from the last successful email send. While it is non-empty, the email
        /// code entry panel stays shown, and VerifyOtp_Click sends it back with the code. Reopening
        /// the email method clears it.
        /// </summary>
        protected HiddenField hidEmailOtpTxnId;
        /// <summary>
        /// Transaction id from the last successful text-message send. It follows the same rules as
        /// the email field.
        /// </summary>
        protected HiddenField hidSmsOtpTxnId;
        protected Panel pnlNoMethods;
        protected Panel pnlGoogle;
        protected Panel pnlGoogleSetup;
        protected Image imgGoogleQr;
        protected Literal litGoogleKey;
        protected TextBox txtGoogleCode;
        protected Panel pnlMicrosoft;
        protected Panel pnlMicrosoftSetup;
        protected Image imgMicrosoftQr;
        protected Literal litMicrosoftKey;
        protected TextBox txtMicrosoftCode;
        protected Panel pnlEmail;
        protected Panel pnlEmailSetup;
        protected TextBox txtEmail;
        protected Panel pnlEmailOtpEntry;
        protected TextBox txtEmailOtp;
        protected Panel pnlSms;
        protected Panel pnlSmsSetup;
        protected TextBox txtPhone;
        protected Panel pnlSmsOtpEntry;
        protected TextBox txtSmsOtp;

        /// <summary>
        /// On the first request this only chooses which method panels appear and pre-fills the
        /// contact boxes. Postbacks skip that binding.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            _ctx = LoadEndUserContext();

            // On the first render no method is open yet, so there are no expanded panels to
            // restore.
            if (!IsPostBack)
            {
                BindMethods();
                PrefillContactFields();
                return;
            }

            // On a postback this restores setup and code-entry panels from the hidden fields. It
            // runs before the clicked button's handler, which may change the fields and apply them
            // again.
            ApplyExpandedPanels();
        }

        /// <summary>
        /// Opens the method named in the button's CommandArgument. For example, clicking the email
        /// button stores the email key and clears hidEmailOtpTxnId, so the code box stays hidden
        /// until a new code is sent. The two authenticator keys also start a new setup, which shows
        /// a QR code and a manual key.
        /// </summary>
        protected void OpenMethod_Click(object sender, EventArgs e)
        {
            var method = GetCommandArgument(sender);
            // A button without an argument changes nothing.
            if (string.IsNullOrEmpty(method))
                return;

            hidExpandedMethod.Value = method;

            // Reopening an OTP method drops its earlier transaction, so the user must send a new
            // code before verifying.
            if (string.Equals(method, PluginConstants.OtpOverEmailKey))
                hidEmailOtpTxnId.Value = string.Empty;
            else if (string.Equals(method, PluginConstants.OtpOverSmsKey))
                hidSmsOtpTxnId.Value = string.Empty;

            if (string.Equals(method, PluginConstants.GoogleAuthenticatorKey)
                || string.Equals(method, PluginConstants.MicrosoftAuthenticatorKey))
            {
                var tfaService = GetService<ITfaService>();
                if (tfaService == null)
                {
                    NotifyError("TFA service is unavailable.");
                    return;
                }

                try
                {
                    // BeginAuthenticatorSetup is called on every open, so reopening an
                    // authenticator method binds whatever setup the service returns this time.
                    var setup = tfaService.BeginAuthenticatorSetup(TfaValidationFlow.EndUserConfig);
                    BindAuthenticatorSetup(method, setup);
                }
                catch (Exception ex)
                {
                    // The exception message is shown to the user. The chosen panel is still
                    // expanded by the call below.
                    NotifyError("Unable to start authenticator setup: " + ex.Message);
                }
            }

            // Applies visibility now that hidExpandedMethod holds the newly chosen key.
            ApplyExpandedPanels();
        }

        /// <summary>
        /// Sends a code to the typed email address or phone number. Any key other than the email
        /// key is handled as text message, both when building the request and when storing the
        /// result. On success, the returned transaction id is saved and the code entry panel is
        /// shown; because the hidden field is non-empty, later postbacks keep that panel visible.
        /// </summary>
        protected async void SendOtp_Click(object sender, EventArgs e)
        {
            _ctx = LoadEndUserContext();
            var methodKey = GetCommandArgument(sender);
            // Stored first, so each ApplyExpandedPanels call below reopens this method's panel.
            hidExpandedMethod.Value = methodKey;

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            var request = BuildSendOtpRequest(methodKey);
            // A null request means a required contact field was blank. BuildSendOtpRequest has
            // already shown the error.
            if (request == null)
            {
                ApplyExpandedPanels();
                return;
            }

            var result = await tfaService.SendOtpAsync(request);
            // A null result counts as a failure. The service's message is preferred over the
            // generic text.
            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Failed to send OTP.");
                ApplyExpandedPanels();
                return;
            }

            if (string.Equals(methodKey, PluginConstants.OtpOverEmailKey))
            {
                // A null id is stored as empty. The entry panel is still shown for this response,
                // but ApplyExpandedPanels will not keep it open on later postbacks.
                hidEmailOtpTxnId.Value = result.TransactionId ?? string.Empty;
                pnlEmailOtpEntry.Visible = true;
            }
            else
            {
                hidSmsOtpTxnId.Value = result.TransactionId ?? string.Empty;
                pnlSmsOtpEntry.Visible = true;
            }

            NotifySuccess(result.Message ?? "OTP sent.");
            ApplyExpandedPanels();
        }

        /// <summary>
        /// Checks the typed code against the pending transaction for the method in the button's
        /// argument. On success it redirects to the validation page; otherwise it reports the error
        /// and restores the panels from the hidden fields.
        /// </summary>
        protected async void VerifyOtp_Click(object sender, EventArgs e)
        {
            _ctx = LoadEndUserContext();
            var methodKey = GetCommandArgument(sender);

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            // There is no blank-code check here. Whatever the fields hold goes to
            // ValidateOtpAsync.
            var request = BuildValidateOtpRequest(methodKey);
            var result = await tfaService.ValidateOtpAsync(request);

            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Verification failed.");
                ApplyExpandedPanels();
                return;
            }

            MoRedirect.To(Response, PluginContentPaths.TfaValidationPage);
        }

        /// <summary>
        /// Validates a code from an authenticator app through ValidateTotpAsync. The Google key,
        /// compared case-insensitively, reads the Google box; every other key reads the Microsoft
        /// box. Blank codes are rejected before the service is resolved.
        /// </summary>
        protected async void VerifyAuthenticator_Click(object sender, EventArgs e)
        {
            var methodKey = GetCommandArgument(sender);
            var code = string.Equals(methodKey, PluginConstants.GoogleAuthenticatorKey, StringComparison.OrdinalIgnoreCase)
                ? txtGoogleCode.Text
                : txtMicrosoftCode.Text;

            if (string.IsNullOrWhiteSpace(code))
            {
                NotifyError("Enter the verification passcode.");
                ApplyExpandedPanels();
                return;
            }

            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
            {
                NotifyError("TFA service is unavailable.");
                return;
            }

            var request = new TfaValidateRequest
            {
                Flow = TfaValidationFlow.EndUserConfig,
                MethodKey = methodKey,
                Code = code
            };

            var result = await tfaService.ValidateTotpAsync(request);
            if (result == null || !result.Success)
            {
                NotifyError(result?.Message ?? "Verification failed.");
                ApplyExpandedPanels();
                return;
            }

            MoRedirect.To(Response, PluginContentPaths.TfaValidationPage);
        }

        /// <summary>
        /// Shows each method's panel only when IsMethodEnabledForEndUser allows it. The no-methods
        /// panel appears only when all four are hidden. If the service cannot be resolved, every
        /// panel keeps its markup default.
        /// </summary>
        private void BindMethods()
        {
            var tfaService = GetService<ITfaService>();
            if (tfaService == null)
                return;

            pnlGoogle.Visible = IsMethodEnabledForEndUser(tfaService, PluginConstants.GoogleAuthenticatorKey);
            pnlMicrosoft.Visible = IsMethodEnabledForEndUser(tfaService, PluginConstants.MicrosoftAuthenticatorKey);
            pnlEmail.Visible = IsMethodEnabledForEndUser(tfaService, PluginConstants.OtpOverEmailKey);
            pnlSms.Visible = IsMethodEnabledForEndUser(tfaService, PluginConstants.OtpOverSmsKey);

            pnlNoMethods.Visible = !pnlGoogle.Visible && !pnlMicrosoft.Visible && !pnlEmail.Visible && !pnlSms.Visible;
        }

        /// <summary>
        /// Only non-blank values overwrite the text boxes. This runs on first render only, so later
        /// postbacks keep what the user typed.
        /// </summary>
        private void PrefillContactFields()
        {
            if (!string.IsNullOrWhiteSpace(_ctx.Email))
                txtEmail.Text = _ctx.Email;
            if (!string.IsNullOrWhiteSpace(_ctx.Phone))
                txtPhone.Text = _ctx.Phone;
        }

        /// <summary>
        /// The email key needs an email address; any other key needs a phone number. Input is
        /// trimmed, so "  x  " becomes "x". Blank input shows an error and returns null.
        /// </summary>
        private TfaSendOtpRequest BuildSendOtpRequest(string methodKey)
        {
            if (string.Equals(methodKey, PluginConstants.OtpOverEmailKey))
            {
                var email = txtEmail.Text?.Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    NotifyError("Email is required.");
                    return null;
                }

                return new TfaSendOtpRequest
                {
                    Flow = TfaValidationFlow.EndUserConfig,
                    MethodKey = methodKey,
                    Email = email
                };
            }

            var phone = txtPhone.Text?.Trim();
            if (string.IsNullOrWhiteSpace(phone))
            {
                NotifyError("Phone number is required.");
                return null;
            }

            return new TfaSendOtpRequest
            {
                Flow = TfaValidationFlow.EndUserConfig,
                MethodKey = methodKey,
                Phone = phone
            };
        }

        /// <summary>
        /// Both trimmed contact fields are sent whatever the method. Code and TransactionId come
        /// from the email controls for the email key and from the text-message controls otherwise.
        /// For the transaction id to be non-empty, a send must have succeeded first.
        /// </summary>
        private TfaValidateOtpRequest BuildValidateOtpRequest(string methodKey)
        {
            return new TfaValidateOtpRequest
            {
                Flow = TfaValidationFlow.EndUserConfig,
                MethodKey = methodKey,
                Email = txtEmail.Text?.Trim(),
                Phone = txtPhone.Text?.Trim(),
                Code = string.Equals(methodKey, PluginConstants.OtpOverEmailKey)
                    ? txtEmailOtp.Text?.Trim()
                    : txtSmsOtp.Text?.Trim(),
                TransactionId = string.Equals(methodKey, PluginConstants.OtpOverEmailKey)
                    ? hidEmailOtpTxnId.Value?.Trim()
                    : hidSmsOtpTxnId.Value?.Trim()
            };
        }

        /// <summary>
        /// If setup is null or has no QR image URL, this shows the service's message or a generic
        /// one and changes no panel. Otherwise the Google key (case-insensitive) fills the Google
        /// controls, and any other key fills the Microsoft controls.
        /// </summary>
        private void BindAuthenticatorSetup(string methodKey, AuthenticatorSetupViewModel setup)
        {
            if (setup == null || string.IsNullOrEmpty(setup.QrCodeImageUrl))
            {
                NotifyError(setup?.Message ?? "Unable to start authenticator setup.");
                return;
            }

            if (string.Equals(methodKey, PluginConstants.GoogleAuthenticatorKey, StringComparison.OrdinalIgnoreCase))
            {
                pnlGoogleSetup.Visible = true;
                imgGoogleQr.ImageUrl = setup.QrCodeImageUrl;
                imgGoogleQr.Visible = true;
                // The manual key is HTML-encoded because the Literal's text is written into the
                // page as markup around it.
                litGoogleKey.Text = "<div class=\"mo-method-secret-box\">" + Server.HtmlEncode(setup.ManualEntryKey) + "</div>";
            }
            else
            {
                pnlMicrosoftSetup.Visible = true;
                imgMicrosoftQr.ImageUrl = setup.QrCodeImageUrl;
                imgMicrosoftQr.Visible = true;
                litMicrosoftKey.Text = "<div class=\"mo-method-secret-box\">" + Server.HtmlEncode(setup.ManualEntryKey) + "</div>";
            }
        }

        /// <summary>
        /// At most one setup panel is shown: the one whose key equals hidExpandedMethod by exact,
        /// case-sensitive comparison. Code entry panels are only switched on here, never off,
        /// whenever their transaction id is non-blank.
        /// </summary>
        private void ApplyExpandedPanels()
        {
            var expanded = hidExpandedMethod.Value ?? string.Empty;

            pnlGoogleSetup.Visible = expanded == PluginConstants.GoogleAuthenticatorKey;
            pnlMicrosoftSetup.Visible = expanded == PluginConstants.MicrosoftAuthenticatorKey;
            pnlEmailSetup.Visible = expanded == PluginConstants.OtpOverEmailKey;
            pnlSmsSetup.Visible = expanded == PluginConstants.OtpOverSmsKey;

            if (!string.IsNullOrWhiteSpace(hidEmailOtpTxnId.Value))
                pnlEmailOtpEntry.Visible = true;

            if (!string.IsNullOrWhiteSpace(hidSmsOtpTxnId.Value))
                pnlSmsOtpEntry.Visible = true;
        }

        /// <summary>
        /// Returns the button's CommandArgument, or an empty string when the sender is not a button
        /// or has no argument, so callers never get null.
        /// </summary>
        private static string GetCommandArgument(object sender)
        {
            if (sender is IButtonControl button && !string.IsNullOrEmpty(button.CommandArgument))
                return button.CommandArgument;

            return string.Empty;
        }
    }
}
