/*
 * Shows the saved account and license details from the account setup service and lets the user
 * either fetch a license or deactivate the current one. `BindDetails` fills every field from
 * `GetDetails()`. It runs on the first request and again after a successful fetch. Both button
 * handlers resolve the service on each click and stop with an error notification when it is
 * missing. The fetch handler reloads the details to decide whether a password must be entered.
 * Deactivation ends with a redirect to the license activation page.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.WebControls;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public partial class MoAccountSetup : MoDashboardPageBase
    {
        protected TextBox txtCustomerId;
        protected TextBox txtCustomerEmail;
        protected TextBox txtLicenseKey;
        protected TextBox txtPluginName;
        protected Literal litLicenseTypeBadge;
        protected Literal litLicenseStatusBadge;
        protected Literal litLicenseExpiryDate;
        protected Literal litSupportExpiryDate;
        protected Panel pnlFetchPassword;
        protected Panel pnlFetchLicense;
        protected TextBox txtFetchPassword;
        protected Button btnFetchLicense;
        protected Button btnDeactivate;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Details are bound only on the first GET; on postbacks the controls keep their
            // view-state values, and a rebind happens only after a successful fetch.
            if (!IsPostBack)
            {
                BindDetails();
            }
        }

        protected async void btnDeactivate_Click(object sender, EventArgs e)
        {
            var service = GetService<IAccountSetupService>();
            if (service == null)
            {
                NotifyError("Account setup service is unavailable.");
                return;
            }

            // The deactivation is awaited before the success notice and the redirect.
            // ConfigureAwait(true) resumes on the request context, so Response is still usable for
            // the redirect.
            await service.DeactivateLicenseAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
            NotifySuccess("License deactivated.");
            MoRedirect.To(Response, PluginContentPaths.LicenseActivationPage);
        }

        protected async void btnFetchLicense_Click(object sender, EventArgs e)
        {
            var service = GetService<IAccountSetupService>();
            if (service == null)
            {
                NotifyError("Account setup service is unavailable.");
                return;
            }

            // Details are loaded again here, so the password rule follows the service's current
            // answer rather than whether the password panel happened to be visible.
            var details = await service.GetDetails();
            // The password is checked only when the service requires one. Otherwise the text is
            // passed on as typed, even if it is empty.
            if (details.IsRequirePassword && string.IsNullOrWhiteSpace(txtFetchPassword.Text))
            {
                NotifyWarning("Password is required to fetch license details.");
                return;
            }

            var result = await service.FetchLicenseAsync(txtFetchPassword.Text).ConfigureAwait(true);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Unable to fetch license.");
                return;
            }

            NotifySuccess("License fetched successfully.");
            // Rebinding shows the newly fetched license values; a failed fetch leaves the
            // previously bound values in place.
            BindDetails();
        }

        /// <summary>
        /// When the service is missing, nothing is bound and no message is shown. Null strings
        /// become empty text boxes or "Not available", and both expiry values are HTML-encoded
        /// because a Literal renders its text as raw markup.
        /// </summary>
        private async void BindDetails()
        {
            var service = GetService<IAccountSetupService>();
            if (service == null) return;
            var details = await service.GetDetails();

            txtCustomerId.Text = details.CustomerId ?? string.Empty;
            txtCustomerEmail.Text = details.CustomerEmail ?? string.Empty;
            txtLicenseKey.Text = details.LicenseKey ?? string.Empty;
            txtPluginName.Text = details.PluginName ?? string.Empty;
            litLicenseTypeBadge.Text = BuildLicenseTypeBadge(details.LicenseType);
            litLicenseStatusBadge.Text = BuildLicenseStatusBadge(details.LicenseStatus);
            litLicenseExpiryDate.Text = HttpUtility.HtmlEncode(details.LicenseExpiryDate ?? "Not available");
            litSupportExpiryDate.Text = HttpUtility.HtmlEncode(details.SupportExpiryDate ?? "Not available");
            // The fetch panel is always shown once details load. The password panel inside it
            // depends on IsRequirePassword.
            pnlFetchLicense.Visible = true;

            pnlFetchPassword.Visible = details.IsRequirePassword;
            btnFetchLicense.Text = details.FetchButtonText ?? "Fetch License";
        }

        /// <summary>
        /// Always uses the trial badge style whatever the type is. A blank type shows "Unknown",
        /// and any other value is encoded, e.g. "Standard" becomes &lt;span class="mo-badge
        /// mo-badge-trial"&gt;Standard&lt;/span&gt;.
        /// </summary>
        private static string BuildLicenseTypeBadge(string licenseType)
        {
            var text = string.IsNullOrWhiteSpace(licenseType) ? "Unknown" : licenseType;
            return "<span class=\"mo-badge mo-badge-trial\">"
                + HttpUtility.HtmlEncode(text)
                + "</span>";
        }

        private static string BuildLicenseStatusBadge(string licenseStatus)
        {
            // The comparison ignores case, so "active" or "ACTIVE" both produce the fixed green
            // "Active" badge with a check icon. Any other value is encoded into the inactive
            // badge, and a null or blank status is shown as "Expired".
            var isActive = string.Equals(licenseStatus, "Active", StringComparison.OrdinalIgnoreCase);
            if (isActive)
            {
                return "<span class=\"mo-badge mo-badge-active\"><i data-lucide=\"check\" class=\"mo-lucide-icon mo-lucide-sm\"></i> Active</span>";
            }

            var text = string.IsNullOrWhiteSpace(licenseStatus) ? "Expired" : licenseStatus;
            return "<span class=\"mo-badge mo-badge-inactive\">" + HttpUtility.HtmlEncode(text) + "</span>";
        }
    }
}
