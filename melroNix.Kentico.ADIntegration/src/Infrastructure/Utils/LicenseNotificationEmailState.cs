namespace melroNix.Kentico.ADIntegration.Infrastructure.Utils
{
    /// <summary>
    /// Which licence e-mails were already sent for the current expiry (stored encrypted under
    /// "LicenseNotificationState" by CronUtils).
    /// </summary>
    public sealed class LicenseNotificationEmailState
    {
        public bool ExpiringSoonSent { get; set; }
        public bool GraceSent { get; set; }
        public bool ExpiredSent { get; set; }
    }
}
