/*
 * Sends and verifies SMS one-time codes through whichever ISmsOtpGateway the resolver picks from
 * settings.Sms. Each call reloads settings and resolves again, so send and verify reach the same
 * gateway only while the SMS settings stay the same. The gateway receives the whole settings
 * object, and its result passes through untouched.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class SmsOtpMethod : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly ISmsOtpGatewayResolver _resolver;

        public SmsOtpMethod(ITfaSettingsProvider settingsProvider, ISmsOtpGatewayResolver resolver)
        {
            _settingsProvider = settingsProvider;
            _resolver = resolver;
        }

        public TfaMethodType MethodType => TfaMethodType.SmsOtp;

        public async Task<TfaOperationResult> SendCodeAsync(
            TfaContext context,
            CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            // The resolver's result is used without a null check, so it must return a gateway for
            // every SMS setting it can be given.
            var gateway = _resolver.Resolve(settings.Sms);
            return await gateway.SendAsync(context, settings, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TfaOperationResult> VerifyCodeAsync(
            TfaContext context,
            CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            var gateway = _resolver.Resolve(settings.Sms);
            return await gateway.VerifyAsync(context, settings, cancellationToken).ConfigureAwait(false);
        }
    }
}
