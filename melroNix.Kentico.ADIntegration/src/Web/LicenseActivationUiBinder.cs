/*
 * Decides which parts of the licence activation page are shown, from the edition, the admin's
 * email and whether an internet connection is available.
 */
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Web
{
    public static class LicenseActivationUiBinder
    {
        public static LicenseActivationUiModel Bind(
            PluginUiContext? ui,
            ISettingsRepository settings,
            ISessionAdminContext? session,
            ITrialLicenseService? trialLicense)
        {
            var model = new LicenseActivationUiModel();
            if (ui == null)
            {
                model.ShowKeyEntry = true;
                return model;
            }

            if (ui.IsTrialEdition)
            {
                // The session's email is used unless blank; otherwise the stored "userid" setting,
                // and only when that is null too does the message fall back to generic wording.
                var email = session?.AdminEmail;
                if (string.IsNullOrWhiteSpace(email))
                {
                    email = settings?.Get("userid");
                }

                model.ShowTrialDownload = trialLicense != null && trialLicense.ShouldShowDownloadKey();
                model.TrialDownloadMessage =
                    "License key sent to the email " + (email ?? "you registered with melroNix") +
                    ". If license not received, download it from here.";
                model.ShowTabs = true;
                model.ShowKeyEntry = true;
                model.ShowFileUpload = true;
                model.DefaultActiveTab = "key";
                return model;
            }

            // Paid editions show either key entry (online, default tab "key") or file upload
            // (offline, default tab "file"), never both, with no tabs and a change-account option.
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
