/*
 * Sends and verifies e-mail one-time codes by choosing, on each call, between two injected
 * gateways based on settings.Email.Mode. Both paths reload settings and repeat the same choice. If
 * the mode changes between send and verify, the verify goes to a different gateway from the one
 * that issued the code. The chosen gateway receives the full settings, and its result is returned
 * unchanged.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.Email;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class EmailOtpMethod : ITwoFactorMethod
    {
        private readonly ITfaSettingsProvider _settingsProvider;
        private readonly MelroNixEmailOtpGateway _melroNixGateway;
        /// <summary>
        /// Both concrete gateways are injected so either one can serve a request, and only one is
        /// used per call.
        /// </summary>
        private readonly CustomEmailOtpGateway _customGateway;

        public EmailOtpMethod(
            ITfaSettingsProvider settingsProvider,
            MelroNixEmailOtpGateway melroNixGateway,
            CustomEmailOtpGateway customGateway)
        {
            _settingsProvider = settingsProvider;
            _melroNixGateway = melroNixGateway;
            _customGateway = customGateway;
        }

        public TfaMethodType MethodType => TfaMethodType.EmailOtp;

        public async Task<TfaOperationResult> SendCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            // Custom selects the custom gateway. Every other mode falls back to the melroNix
            // gateway.
            IEmailOtpGateway gateway = settings.Email.Mode == EmailGatewayMode.Custom ? _customGateway : _melroNixGateway;
            return await gateway.SendAsync(context, settings, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TfaOperationResult> VerifyCodeAsync(TfaContext context, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsProvider.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            // This must use the same selection rule as SendCodeAsync, or codes sent by one gateway
            // would be checked by the other.
            IEmailOtpGateway gateway = settings.Email.Mode == EmailGatewayMode.Custom ? _customGateway : _melroNixGateway;
            return await gateway.VerifyAsync(context, settings, cancellationToken).ConfigureAwait(false);
        }
    }
}
