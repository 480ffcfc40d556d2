/*
 * Gives authenticator-app methods one shared flow. Codes come from the user's app, so
 * SendCodeAsync always fails, and VerifyCodeAsync checks the code against the secret carried in
 * the context. Subclasses only supply the method type that the factory uses as their key.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public abstract class TotpAuthenticatorMethodBase : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly ITotpValidator _totpValidator;

        protected TotpAuthenticatorMethodBase(
            ITfaSettingsProvider settingsProvider,
            ITotpValidator totpValidator,
            TfaMethodType methodType)
        {
            _settingsProvider = settingsProvider;
            _totpValidator = totpValidator;
            // MethodType is fixed at construction and is the key under which
            // TwoFactorMethodFactory stores this instance, so each subclass needs a distinct
            // value.
            MethodType = methodType;
        }

        public TfaMethodType MethodType { get; }

        public Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "TOTP methods do not support send."));
        }

        public async Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);

            // The secret comes from the request context, not from a store. Blanks are rejected
            // here as Failed, so InvalidCode is returned only when the validator rejects a
            // supplied pair.
            if (string.IsNullOrWhiteSpace(context.Secret) || string.IsNullOrWhiteSpace(context.Code))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Secret and code are required.");
            }

            var valid = _totpValidator.Validate(context.Secret, context.Code);
            return valid
                ? TfaOperationResult.Ok()
                : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid authenticator code.");
        }
    }
}
