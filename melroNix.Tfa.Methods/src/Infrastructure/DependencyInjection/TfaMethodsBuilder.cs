/*
 * Fluent builder. UseSettingsProvider must be called before Build. Build creates the logger, HTTP
 * wrapper, TOTP validator and Duo service, then one instance of each two-factor method wired to
 * them, and returns these through a factory inside a container. All methods read settings through
 * the same provider instance.
 */
using System;
using System.Net.Http;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.Duo;
using melroNix.Tfa.Methods.Infrastructure.Email;
using melroNix.Tfa.Methods.Infrastructure.Http;
using melroNix.Tfa.Methods.Infrastructure.Logging;
using melroNix.Tfa.Methods.Infrastructure.Otp;
using melroNix.Tfa.Methods.Infrastructure.Sms;
using melroNix.Tfa.Methods.Infrastructure.Totp;
using melroNix.Tfa.Methods.Methods;

namespace melroNix.Tfa.Methods.Infrastructure.DependencyInjection
{
    /// <summary>
    /// Wires every method with its gateways into one factory. A container may be built per request:
    /// the OTP store (a code mailed in one request is checked in a later one) and the HttpClient
    /// (its connection pool) are shared by all builds.
    /// </summary>
    public sealed class TfaMethodsBuilder
    {
        private static readonly IOtpStore SharedOtpStore = new InMemoryOtpStore();
        /// <summary>
        /// The timeout is fixed once per process from TfaHttpDefaults. Each build wraps this same
        /// instance in a new TfaHttpClient bound to the current settings provider.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TfaHttpDefaults.DefaultTimeout };

        private ITfaSettingsProvider _settingsProvider;

        public TfaMethodsBuilder UseSettingsProvider(ITfaSettingsProvider settingsProvider)
        {
            // A null provider fails here, so Build's check only catches a builder that was never
            // given a provider.
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
            return this;
        }

        public TfaMethodsContainer Build()
        {
            if (_settingsProvider == null)
            {
                throw new InvalidOperationException("A settings provider is required.");
            }

            // The same logger instance goes to every component built below.
            ITfaLogger logger = new NullTfaLogger();
            var httpClient = new TfaHttpClient(SharedHttpClient, _settingsProvider);
            var totpValidator = new GoogleTotpValidator();
            // One Duo service instance serves both the push and the passcode methods.
            var duoAuthService = new DuoAuthService(httpClient, logger);

            // Email gets two gateways. One goes through the shared HTTP client; the other
            // generates codes, keeps them in the shared OTP store and mails them over SMTP itself.
            // EmailOtpMethod receives both and chooses between them.
            var methods = new ITwoFactorMethod[]
            {
                new GoogleAuthenticatorMethod(_settingsProvider, totpValidator),
                new MicrosoftAuthenticatorMethod(_settingsProvider, totpValidator),
                new EmailOtpMethod(
                    _settingsProvider,
                    new MelroNixEmailOtpGateway(httpClient, logger),
                    new CustomEmailOtpGateway(new OtpGenerator(), SharedOtpStore, new SmtpEmailSender(), logger)),
                new SmsOtpMethod(
                    _settingsProvider,
                    new SmsOtpGatewayResolver(
                        new TwilioSmsGateway(logger),
                        new VonageSmsGateway(httpClient, logger),
                        new MelroNixSmsGateway(httpClient, logger))),
                new DuoPushMethod(_settingsProvider, duoAuthService),
                new DuoPasscodeMethod(_settingsProvider, duoAuthService),
                new BackupCodeMethod(_settingsProvider)
            };

            return new TfaMethodsContainer(new TwoFactorMethodFactory(methods));
        }
    }
}
