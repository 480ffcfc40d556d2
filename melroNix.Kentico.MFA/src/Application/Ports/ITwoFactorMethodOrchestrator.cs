/*
 * Contract for running one two-factor method chosen by type: sending a code for a context, and
 * verifying the user's input against that context. Each call returns a TfaOperationResult and
 * takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Kentico.MFA.Application.Ports
{
    public interface ITwoFactorMethodOrchestrator
    {
        Task<TfaOperationResult> SendCodeAsync(TfaMethodType method, TfaContext context, CancellationToken cancellationToken = default);
        Task<TfaOperationResult> VerifyAsync(TfaMethodType method, TfaContext context, CancellationToken cancellationToken = default);
    }
}
