/*
 * Builds a single-part HTML MIME message and delivers it over one short-lived SMTP connection:
 * connect, authenticate if configured, send, then disconnect with QUIT.
 */
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Email
{
    /// <summary>
    /// Sends an HTML message over SMTP using MailKit/MimeKit. No HTTP client is involved, so this is
    /// unaffected by AllowedHosts enforcement.
    /// </summary>
    public sealed class SmtpEmailSender : ISmtpEmailSender
    {
        public async Task SendAsync(
            string toAddress,
            string subject,
            string htmlBody,
            SmtpGatewaySettings settings,
            CancellationToken cancellationToken = default)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(settings.FromDisplayName, settings.FromAddress));
            // MailboxAddress.Parse throws for a malformed address before any connection is opened.
            message.To.Add(MailboxAddress.Parse(toAddress));
            message.Subject = subject;
            message.Body = new TextPart(MimeKit.Text.TextFormat.Html)
            {
                Text = htmlBody
            };

            using var client = new SmtpClient();
            // EnableSsl selects a STARTTLS upgrade on the given port; false sends in plain text
            // with no TLS.
            var secureSocketOptions = settings.EnableSsl
                ? SecureSocketOptions.StartTls
                : SecureSocketOptions.None;

            await client.ConnectAsync(settings.Host, settings.Port, secureSocketOptions, cancellationToken).ConfigureAwait(false);

            // Authentication is attempted only when UseBasicAuth is set; otherwise the message is
            // sent without logging in.
            if (settings.UseBasicAuth)
            {
                await client.AuthenticateAsync(settings.Username, settings.Password, cancellationToken).ConfigureAwait(false);
            }

            await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // If connect, authentication or send throws, this graceful disconnect is skipped and
            // the using declaration disposes the client instead.
            await client.DisconnectAsync(quit: true, cancellationToken).ConfigureAwait(false);
        }
    }
}
