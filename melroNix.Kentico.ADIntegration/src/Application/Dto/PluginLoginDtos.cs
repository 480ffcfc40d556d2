/*
 * Flags that decide which parts of the licence activation page are shown; the key tab is active
 * unless DefaultActiveTab is changed.
 */
namespace melroNix.Kentico.ADIntegration.Application.Dto
{
    public sealed class LicenseActivationUiModel
    {
        public bool ShowTrialDownload { get; set; }
        public string TrialDownloadMessage { get; set; }
        public bool ShowTabs { get; set; }
        public bool ShowKeyEntry { get; set; }
        public bool ShowFileUpload { get; set; }
        public string DefaultActiveTab { get; set; } = "key";
        public bool ShowChangeAccount { get; set; }
    }
}
