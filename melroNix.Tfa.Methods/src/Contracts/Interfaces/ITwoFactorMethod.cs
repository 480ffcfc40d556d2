/*
 * Common contract of every two-factor method: a type tag, plus sending and verifying a code for a
 * given context. Both operations are cancellable and return an operation result.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITwoFactorMethod
    {
        TfaMethodType MethodType { get; }

        Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default);

        Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default);
    }
}
