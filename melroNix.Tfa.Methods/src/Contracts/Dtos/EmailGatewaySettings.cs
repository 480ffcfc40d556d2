/*
 * Settings for emailed one-time codes: delivery mode, code length and lifetime in minutes, plus
 * SMTP and branding sections that start non-null.
 */
using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class EmailGatewaySettings
    {
        public EmailGatewayMode Mode { get; set; }
        public int OtpLength { get; set; }
        public int OtpValidityMinutes { get; set; }
        public SmtpGatewaySettings Smtp { get; set; } = new SmtpGatewaySettings();
        public EmailBrandingSettings Branding { get; set; } = new EmailBrandingSettings();
    }
}
