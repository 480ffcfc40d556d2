/*
 * Builds the settings object that the two-factor method gateways consume, fresh on every call.
 * Only three values come from the plugin settings repository: the host name, customer key and API
 * key. Every other gateway setting is fixed: email and SMS go through the plugin, both third-party
 * SMS providers are off, and the remaining credential fields are empty strings.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Database.Service.Model;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Kentico.MFA.Infrastructure.Tfa
{
    /// <summary>
    /// Bridges plugin AdminModel settings to TFA method gateways (Email, SMS, Duo).
    /// </summary>
    public sealed class MotfaTfaSettingsProvider : ITfaSettingsProvider
    {
        private readonly IMotfaSettingsRepository _motfaSettings;
        private readonly ISettingsRepository _settings;

        public MotfaTfaSettingsProvider(IMotfaSettingsRepository motfaSettings, ISettingsRepository settings)
        {
            _motfaSettings = motfaSettings;
            _settings = settings;
        }

        public TfaSettings GetSettings()
        {
            return BuildSettings();
        }

        public Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
        {
            // Wraps the synchronous build in an already completed task, so nothing here runs
            // asynchronously.
            return Task.FromResult(BuildSettings());
        }

        private TfaSettings BuildSettings()
        {
            var model = FetchAdminModel();
            return new TfaSettings
            {
                MelroNix = new MelroNixSettings
                {
                    HostName = model.MelroNixHostName,
                    CustomerKey = model.AdminCustomerKey,
                    ApiKey = model.AdminApiKey
                },
                Email = new EmailGatewaySettings
                {
                    Mode = EmailGatewayMode.Plugin
                },
                Sms = new SmsGatewaySettings
                {
                    ActiveGateway = SmsGatewayType.Plugin,
                    TwilioEnabled = false,
                    VonageEnabled = false
                },
                Duo = new DuoSettings
                {
                    IntegrationKey = string.Empty,
                    SecretKey = string.Empty,
                    ApiHost = string.Empty
                }
            };
        }

        /// <summary>
        /// Only these three fields are filled; the rest of the AdminModel keeps its defaults, and
        /// BuildSettings does not read it.
        /// </summary>
        private AdminModel FetchAdminModel()
        {
            // Read where the plugin writes them, through the settings repository, which reads empty
            // values before a connection string is configured.
            return new AdminModel
            {
                MelroNixHostName = _settings.Get("MelroNixHostName"),
                AdminCustomerKey = _settings.Get("admin_customer_key"),
                AdminApiKey = _settings.Get("admin_api_key")
            };
        }
    }
}
