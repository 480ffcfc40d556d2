/*
 * Verifies a passcode through IDuoAuthService using freshly loaded settings. There is no send
 * step, so SendCodeAsync always returns Failed. VerifyCodeAsync does no checks of its own and
 * passes the context and settings in and the result out unchanged, leaving input validation and
 * status mapping to the service.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class DuoPasscodeMethod : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly IDuoAuthService _duoAuthService;

        public DuoPasscodeMethod(ITfaSettingsProvider settingsProvider, IDuoAuthService duoAuthService)
        {
            _settingsProvider = settingsProvider;
            _duoAuthService = duoAuthService;
        }

        public TfaMethodType MethodType => TfaMethodType.DuoPasscode;

        public Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "Duo passcode does not support send."));
        }

        /// <summary>
        /// Settings are requested from the provider on every call rather than held in a field, and
        /// the service's result is returned as is.
        /// </summary>
        public async Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            return await _duoAuthService.AuthenticatePasscodeAsync(context, settings, cancellationToken).ConfigureAwait(false);
        }
    }
}
