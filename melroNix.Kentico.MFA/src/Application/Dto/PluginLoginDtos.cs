/*
 * Plain data carriers for the login path and the license screen: the context of a user signing in,
 * an evaluation that pairs a decided action with that user, and switches that say which parts of
 * the license activation UI to show.
 */
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Application.Dto
{

    public sealed class KenticoLoginContext
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string SiteName { get; set; }
        public bool IsAdmin { get; set; }
        public string ReturnUrl { get; set; }
    }

    public sealed class KenticoLoginEvaluation
    {
        public KenticoLoginAction Action { get; set; }
        public KenticoLoginContext User { get; set; }
    }

    public sealed class LicenseActivationUiModel
    {
        public bool ShowTrialDownload { get; set; }
        public string TrialDownloadMessage { get; set; }
        public bool ShowTabs { get; set; }
        public bool ShowKeyEntry { get; set; }
        public bool ShowFileUpload { get; set; }
        /// <summary>
        /// The key entry tab is active unless a caller sets another value.
        /// </summary>
        public string DefaultActiveTab { get; set; } = "key";
        public bool ShowChangeAccount { get; set; }
    }
}
