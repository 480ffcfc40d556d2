/*
 * SMS OTP gateway contract: SendAsync texts a code for the context and VerifyAsync checks the
 * entered code, both using the settings passed in.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ISmsOtpGateway
    {
        Task<TfaOperationResult> SendAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default);

        Task<TfaOperationResult> VerifyAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default);
    }
}
