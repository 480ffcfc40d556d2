/*
 * SMTP server, login and sender details for emailed codes. IsConfigured requires a non-blank host
 * and sender address and a positive port, and it does not look at the login fields.
 */
namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class SmtpGatewaySettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool EnableSsl { get; set; }
        public bool UseBasicAuth { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FromAddress { get; set; }
        public string FromDisplayName { get; set; }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(Host) && Port > 0 && !string.IsNullOrWhiteSpace(FromAddress);
    }
}
