/*
 * The three Duo operations a method needs: preauth to learn the account's state, then push or
 * passcode authentication. Each takes the request context and the current settings per call rather
 * than holding them.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface IDuoAuthService
    {
        Task<DuoPreauthResult> PreauthAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default);

        Task<TfaOperationResult> AuthenticatePushAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default);

        Task<TfaOperationResult> AuthenticatePasscodeAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default);
    }
}
