/*
 * Onboarding step that activates a license from a typed key or an uploaded .lic file, and offers
 * trial editions the trial license as a download. On the first GET, LicenseActivationUiBinder
 * decides which panels show and which tab starts active. The hidden field keeps the tab across
 * postbacks, and a startup script re-selects it on each render. Activate picks the file or key
 * path, calls the activation use case and on success redirects to the AD connection page.
 * Non-trial editions can instead drop the current account and return to the admin login page.
 */
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Web;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.WebControls;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public class MoLicenseActivation : MoOnboardingPageBase
    {
        protected TextBox txtLicenseKey;
        protected FileUpload fileLicense;
        protected Button btnActivate;
        protected Button btnChangeAccount;
        protected Button btnDownloadLicense;
        protected Literal litPluginMeta;
        protected Literal litTrialDownloadMessage;
        protected Panel pnlTabs;
        protected Panel pnlTrialDownload;
        protected Panel pnlKeyEntry;
        protected Panel pnlFileUpload;
        protected Panel pnlChangeAccount;
        protected HiddenField hfActiveTab;

        protected override OnboardingPageKind? PageKind => OnboardingPageKind.LicenseActivation;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Ui != null)
                litPluginMeta.Text = "Activate license to access plugin dashboard";

            // Binding is skipped on postbacks, where panel visibility comes back from view state,
            // and when a redirect is already pending for this request.
            if (!IsPostBack && !MoRedirect.IsRedirectPending(Context))
                BindUi();
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Without multipart encoding the browser posts no file content, so fileLicense.HasFile
            // would stay false.
            if (Page?.Form != null)
                Page.Form.Enctype = "multipart/form-data";

            RegisterLicenseTabStartupScript();
            base.OnPreRender(e);
        }

        protected async void btnActivate_Click(object sender, EventArgs e)
        {
            // Both paths await on the captured request context, so the toasts and redirects after
            // the await act on this response.
            if (IsFileActivationRequest())
            {
                await ActivateFromFileAsync();
                return;
            }

            await ActivateFromKeyAsync();
        }

        private bool IsFileActivationRequest()
        {
            // When the upload panel is hidden the request is treated as key entry, whatever the
            // tab value or any posted file.
            if (!pnlFileUpload.Visible)
                return false;

            // A missing field counts as the key tab. The file path wins when the tab is exactly
            // "file" (case-sensitive) or when a file was posted, so tab "key" with an attached
            // file still uploads.
            var activeTab = hfActiveTab?.Value ?? "key";
            return string.Equals(activeTab, "file")
                   || fileLicense.HasFile;
        }

        protected void btnDownloadLicense_Click(object sender, EventArgs e)
        {
            if (Ui == null || !Ui.IsTrialEdition)
                return;

            var trialLicenseService = GetService<ITrialLicenseService>();
            if (trialLicenseService == null)
            {
                NotifyError("Trial license service is unavailable.");
                return;
            }

            // Clears buffered page output so the attachment carries only the license text.
            Response.Clear();
            Response.Buffer = true;
            Response.AddHeader("Content-Disposition", "attachment; filename=melroNixTrialLicenseKey.lic");
            Response.ContentType = "text/plain";
            Response.ContentEncoding = Encoding.UTF8;
            Response.Write(trialLicenseService.PrepareRegistrationLicense());
            Response.Flush();
            // After the flush, SuppressContent stops the rest of the page render from being
            // appended to the downloaded file.
            Response.SuppressContent = true;
        }

        protected void btnChangeAccount_Click(object sender, EventArgs e)
        {
            // Only non-trial editions may change account; trial requests return without a toast.
            if (Ui == null || Ui.IsTrialEdition)
                return;

            var accountSetupService = GetService<IAccountSetupService>();
            accountSetupService?.ChangeAccount();
            NotifySuccess("Removed existing account successfully.");
            MoRedirect.To(Response, "~/melroNixContent/Pages/moAdminLogin.aspx");
        }

        private void BindUi()
        {
            var bindResult = LicenseActivationUiBinder.Bind(
                Ui,
                GetService<ISettingsRepository>(),
                GetService<ISessionAdminContext>(),
                GetService<ITrialLicenseService>());

            pnlTrialDownload.Visible = bindResult.ShowTrialDownload;
            litTrialDownloadMessage.Text = bindResult.TrialDownloadMessage ?? string.Empty;

            pnlTabs.Visible = bindResult.ShowTabs;
            pnlKeyEntry.Visible = bindResult.ShowKeyEntry;
            pnlFileUpload.Visible = bindResult.ShowFileUpload;
            pnlChangeAccount.Visible = bindResult.ShowChangeAccount;

            hfActiveTab.Value = bindResult.DefaultActiveTab;
            if (bindResult.ShowTabs)
                hfActiveTab.Value = bindResult.DefaultActiveTab;
        }

        private async Task ActivateFromKeyAsync()
        {
            var activateLicenseUseCase = GetService<IActivateLicenseUseCase>();
            if (activateLicenseUseCase == null)
            {
                NotifyError("License service is unavailable.");
                return;
            }

            var result = await activateLicenseUseCase.ExecuteAsync(txtLicenseKey.Text.Trim(), CancellationToken.None);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Invalid license key.");
                return;
            }

            NotifySuccess("License activated successfully.");
            MoRedirect.To(Response, "~/melroNixContent/Pages/moAdConnection.aspx");
        }

        private async Task ActivateFromFileAsync()
        {
            if (!fileLicense.HasFile)
            {
                NotifyError("Select a .lic file to upload.");
                return;
            }

            string fileContent;
            // StreamReader detects a byte order mark and otherwise reads UTF-8, and disposing it
            // also closes the posted stream. The file is read before the service check, so the
            // read happens even when the service is unavailable.
            using (var reader = new StreamReader(fileLicense.PostedFile.InputStream))
            {
                fileContent = reader.ReadToEnd();
            }

            var activateLicenseUseCase = GetService<IActivateLicenseUseCase>();
            if (activateLicenseUseCase == null)
            {
                NotifyError("License service is unavailable.");
                return;
            }

            var result = await activateLicenseUseCase.ExecuteFromFileAsync(fileContent, CancellationToken.None);
            if (!result.Success)
            {
                NotifyError(result.Message ?? "Invalid license file.");
                return;
            }

            NotifySuccess("License activated successfully.");
            MoRedirect.To(Response, "~/melroNixContent/Pages/moAdConnection.aspx");
        }

        private void RegisterLicenseTabStartupScript()
        {
            // Nothing is registered when no tab is known, which leaves the client-side default.
            if (hfActiveTab == null || string.IsNullOrEmpty(hfActiveTab.Value))
                return;

            // Encoding escapes quotes and backslashes so the value cannot end the single-quoted
            // literal early.
            var tab = HttpUtility.JavaScriptStringEncode(hfActiveTab.Value);
            // The type and key pair lets the script be registered only once per page, and the last
            // argument wraps it in script tags.
            Page.ClientScript.RegisterStartupScript(
                GetType(),
                "moRestoreLicenseTab",
                $"moSetLicenseTab('{tab}');",
                true);
        }
    }
}
