/*
 * Settings for SMS one-time codes: which gateway is active, an enable flag per provider, and the
 * credentials for Twilio and Vonage, with a version field for the Vonage API.
 */
using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class SmsGatewaySettings
    {
        public SmsGatewayType ActiveGateway { get; set; }
        public bool TwilioEnabled { get; set; }
        public bool VonageEnabled { get; set; }

        public string TwilioAccountSid { get; set; }
        public string TwilioAuthToken { get; set; }
        public string TwilioSmsServiceId { get; set; }

        public VonageApiVersion VonageVersion { get; set; }
        public string VonageApiKey { get; set; }
        public string VonageApiSecret { get; set; }
        public string VonageBearerToken { get; set; }
        public string VonageBrandName { get; set; }
    }
}
