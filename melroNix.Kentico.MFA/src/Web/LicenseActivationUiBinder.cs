/*
 * Decides which parts of the license activation page to show from the edition and, for paid
 * editions, whether the server has an internet connection; it only fills a model and does not
 * touch the page.
 */
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Web
{
    /// <summary>
    /// Builds UI model for moLicenseActivation.aspx.
    /// </summary>
    public static class LicenseActivationUiBinder
    {
        public static LicenseActivationUiModel Bind(
            PluginUiContext ui,
            ISettingsRepository settings,
            ISessionAdminContext session,
            ITrialLicenseService trialLicense)
        {
            var model = new LicenseActivationUiModel();
            // With no UI context the model shows key entry and sets nothing else.
            if (ui == null)
            {
                model.ShowKeyEntry = true;
                return model;
            }

            if (ui.IsTrialEdition)
            {
                var email = session?.AdminEmail;
                if (string.IsNullOrWhiteSpace(email))
                {
                    // The session's admin email wins; the stored "userid" setting is the fallback,
                    // and if both are missing the message uses a generic phrase instead of an
                    // address.
                    email = settings?.Get("userid");
                }

                model.ShowTrialDownload = trialLicense != null && trialLicense.ShouldShowDownloadKey();
                model.TrialDownloadMessage = "License key sent to the email " +
                                             (email ?? "you registered with melroNix") +
                                             ". If license not received, download it from here.";
                model.ShowTabs = true;
                model.ShowKeyEntry = true;
                model.ShowFileUpload = true;
                model.DefaultActiveTab = "key";
                return model;
            }

            // Paid editions show one input: online gives key entry on the "key" tab, offline gives
            // file upload on the "file" tab; tabs are hidden and the change-account option is
            // shown.
            var hasInternet = PluginUtils.HasInternetConnection();
            model.ShowKeyEntry = hasInternet;
            model.ShowFileUpload = !hasInternet;
            model.ShowTabs = false;
            model.ShowChangeAccount = true;
            model.DefaultActiveTab = hasInternet ? "key" : "file";
            return model;
        }
    }
}
