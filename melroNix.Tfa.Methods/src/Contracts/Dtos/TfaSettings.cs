using System.Collections.Generic;

namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class TfaSettings
    {
        public MelroNixSettings MelroNix { get; set; } = new MelroNixSettings();
        public EmailGatewaySettings Email { get; set; } = new EmailGatewaySettings();
        public SmsGatewaySettings Sms { get; set; } = new SmsGatewaySettings();
        public DuoSettings Duo { get; set; } = new DuoSettings();

        /// <summary>
        /// Hosts outbound HTTP may reach. Null or only blank entries allows every host.
        /// </summary>
        public IList<string> AllowedHosts { get; set; }
    }
}
