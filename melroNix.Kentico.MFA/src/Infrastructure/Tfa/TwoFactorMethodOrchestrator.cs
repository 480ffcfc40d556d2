/*
 * Looks up the gateway for the requested method through the factory on every call and forwards the
 * context and token to it, returning the gateway's task unawaited.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Kentico.MFA.Infrastructure.Tfa
{
    /// <summary>
    /// Dispatches TFA verification and code-send requests to the method gateways.
    /// </summary>
    public sealed class TwoFactorMethodOrchestrator : ITwoFactorMethodOrchestrator
    {
        private readonly ITwoFactorMethodFactory _factory;

        public TwoFactorMethodOrchestrator(ITwoFactorMethodFactory factory)
        {
            _factory = factory;
        }

        public Task<TfaOperationResult> SendCodeAsync(TfaMethodType method, TfaContext context, CancellationToken cancellationToken = default)
        {
            // This is not an async method, so an exception from GetMethod reaches the caller
            // directly instead of inside the returned task.
            return _factory.GetMethod(method).SendCodeAsync(context, cancellationToken);
        }

        public Task<TfaOperationResult> VerifyAsync(TfaMethodType method, TfaContext context, CancellationToken cancellationToken = default)
        {
            return _factory.GetMethod(method).VerifyCodeAsync(context, cancellationToken);
        }
    }
}
