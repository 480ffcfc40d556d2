/*
 * Sends one HTML email to one address through the SMTP settings passed with each call.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ISmtpEmailSender
    {
        Task SendAsync(string toAddress, string subject, string htmlBody, SmtpGatewaySettings settings, CancellationToken cancellationToken = default);
    }
}
