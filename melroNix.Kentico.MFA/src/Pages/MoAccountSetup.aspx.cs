/*
 * Shows the plugin's stored account and license details, and lets the admin fetch the license
 * again or deactivate it. Page_Load fills the form only on the first request. The fetch handler
 * reads the same details first to decide whether a password is required, calls the fetch, and on
 * success rebinds the form. Deactivation ends with a redirect to the license activation page.
 * Every path resolves IAccountSetupService through GetService, and each handler stops early when
 * the service is null.
 */
using System;
using System.Threading;
using System.Web;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages
{
    public partial class MoAccountSetup : MoDashboardPageBase
    {
        protected global::System.Web.UI.WebControls.TextBox txtCustomerId;
        protected global::System.Web.UI.WebControls.TextBox txtCustomerEmail;
        protected global::System.Web.UI.WebControls.TextBox txtLicenseKey;
        protected global::System.Web.UI.WebControls.TextBox txtPluginName;
        protected global::System.Web.UI.WebControls.Literal litLicenseTypeBadge;
        protected global::System.Web.UI.WebControls.Literal litLicenseStatusBadge;
        protected global::System.Web.UI.WebControls.Literal litLicenseExpiryDate;
        protected global::System.Web.UI.WebControls.Literal litSupportExpiryDate;
        protected global::System.Web.UI.WebControls.Panel pnlFetchPassword;
        protected global::System.Web.UI.WebControls.Panel pnlFetchLicense;
        protected global::System.Web.UI.WebControls.TextBox txtFetchPassword;
        protected global::System.Web.UI.WebControls.Button btnFetchLicense;
        protected global::System.Web.UI.WebControls.Button btnDeactivate;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Binding only on the first request keeps postback values from being overwritten;
            // after a successful fetch the click handler rebinds explicitly instead.
            if (!IsPostBack)
            {
                BindDetails();
            }
        }

        /// <summary>
        /// Awaits the deactivation, then queues a success notice and sends the browser to the
        /// license activation page.
        /// </summary>
        protected async void btnDeactivate_Click(object sender, EventArgs e)
        {
            var setup = GetService<IAccountSetupService>();
            if (setup == null)
            {
                NotifyError("Account setup service is unavailable.");
                return;
            }

            // ConfigureAwait(true) resumes on the ASP.NET request context, so Response and the
            // notification helpers can still be used after the await.
            await setup.DeactivateLicenseAsync(CancellationToken.None).ConfigureAwait(true);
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

            // Details are read again here so the password rule reflects the service's current
            // state rather than what was rendered earlier.
            var details = await service.GetDetails().ConfigureAwait(true);
            // The password is demanded only when the details say so; otherwise the text box value,
            // possibly empty, is passed to FetchLicenseAsync unchanged.
            if (details.IsRequirePassword && String.IsNullOrWhiteSpace(txtFetchPassword.Text))
            {
                NotifyWarning("Password is required to fetch license details.");
                return;
            }

            var result = await service.FetchLicenseAsync(txtFetchPassword.Text, CancellationToken.None).ConfigureAwait(true);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Unable to fetch license.");
                return;
            }

            NotifySuccess("License fetched successfully.");
            // Rebinding after success makes the form show the freshly fetched license values in
            // the same response.
            BindDetails();
        }

        /// <summary>
        /// Copies the service details into the controls, turning null strings into an empty string
        /// or "Not available". When the service is missing it returns silently and leaves the
        /// controls as declared in markup.
        /// </summary>
        private async void BindDetails()
        {
            var service = GetService<IAccountSetupService>();
            if (service == null)
            {
                return;
            }

            var details = await service.GetDetails().ConfigureAwait(true);
            txtCustomerId.Text = details.CustomerId ?? string.Empty;
            txtCustomerEmail.Text = details.CustomerEmail ?? string.Empty;
            txtLicenseKey.Text = details.LicenseKey ?? string.Empty;
            txtPluginName.Text = details.PluginName ?? string.Empty;
            litLicenseTypeBadge.Text = BuildLicenseTypeBadge(details.LicenseType);
            litLicenseStatusBadge.Text = BuildLicenseStatusBadge(details.LicenseStatus);
            litLicenseExpiryDate.Text = details.LicenseExpiryDate ?? "Not available";
            litSupportExpiryDate.Text = details.SupportExpiryDate ?? "Not available";

            // The fetch panel is always shown, but the password box appears only when the service
            // reports that a password is needed.
            pnlFetchLicense.Visible = true;
            pnlFetchPassword.Visible = details.IsRequirePassword;
            btnFetchLicense.Text = details.FetchButtonText ?? "Fetch License";
        }

        /// <summary>
        /// Every type uses the mo-badge-trial class. Null or blank text becomes "Unknown", and the
        /// text is HTML-encoded before it is placed inside the span.
        /// </summary>
        private static string BuildLicenseTypeBadge(string licenseType)
        {
            var text = String.IsNullOrWhiteSpace(licenseType) ? "Unknown" : licenseType;
            return "<span class=\"mo-badge mo-badge-trial\">" + HttpUtility.HtmlEncode(text) + "</span>";
        }

        /// <summary>
        /// Example: "active" in any casing gives the active badge with a check icon; null or ""
        /// gives an inactive badge reading "Expired"; "Suspended" gives an inactive badge showing
        /// the encoded text "Suspended".
        /// </summary>
        private static string BuildLicenseStatusBadge(string licenseStatus)
        {
            if (string.Equals(licenseStatus, "Active", StringComparison.OrdinalIgnoreCase))
            {
                return "<span class=\"mo-badge mo-badge-active\"><i data-lucide=\"check\" class=\"mo-lucide-icon mo-lucide-sm\"></i> Active</span>";
            }

            var text = String.IsNullOrWhiteSpace(licenseStatus) ? "Expired" : licenseStatus;
            return "<span class=\"mo-badge mo-badge-inactive\">" + HttpUtility.HtmlEncode(text) + "</span>";
        }
    }
}
