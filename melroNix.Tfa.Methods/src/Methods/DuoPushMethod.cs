/*
 * Runs a push approval through IDuoAuthService inside SendCodeAsync. It first preauthorizes the
 * user and sends the push only when the account is active. Because the push result is the outcome,
 * VerifyCodeAsync has nothing to check and always returns Failed.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class DuoPushMethod : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly IDuoAuthService _duoAuthService;

        public DuoPushMethod(ITfaSettingsProvider settingsProvider, IDuoAuthService duoAuthService)
        {
            _settingsProvider = settingsProvider;
            _duoAuthService = duoAuthService;
        }

        public TfaMethodType MethodType => TfaMethodType.DuoPush;

        public async Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            var preauth = await _duoAuthService.PreauthAsync(context, settings, cancellationToken).ConfigureAwait(false);
            // The preauth status picks the result. Enroll gives a failure with status Enroll,
            // AccountActive returns the push result, Inactive gives status Inactive with the
            // preauth message, and any status not listed becomes Failed with the preauth message.
            switch (preauth.Status)
            {
                case DuoPreauthStatus.Enroll:
                    // The enrollment URL travels in the message slot of the failed result, not in
                    // a separate field.
                    return TfaOperationResult.Fail(TfaResultStatus.Enroll, preauth.EnrollmentUrl);
                case DuoPreauthStatus.AccountActive:
                    return await _duoAuthService.AuthenticatePushAsync(context, settings, cancellationToken).ConfigureAwait(false);
                case DuoPreauthStatus.Inactive:
                    return TfaOperationResult.Fail(TfaResultStatus.Inactive, preauth.Message);
                default:
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, preauth.Message);
            }
        }

        public Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "Duo push verification is handled during send."));
        }
    }
}
