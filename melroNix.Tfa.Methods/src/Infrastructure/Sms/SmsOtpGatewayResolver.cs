using System.Collections.Generic;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Sms;

public sealed class SmsOtpGatewayResolver : ISmsOtpGatewayResolver
{
    private readonly IReadOnlyDictionary<SmsGatewayType, ISmsOtpGateway> _gateways;

    public SmsOtpGatewayResolver(
        TwilioSmsGateway twilio,
        VonageSmsGateway vonage,
        MelroNixSmsGateway melroNix)
    {
        _gateways = new Dictionary<SmsGatewayType, ISmsOtpGateway>
        {
            [SmsGatewayType.Twilio] = twilio,
            [SmsGatewayType.Vonage] = vonage,
            [SmsGatewayType.MelroNix] = melroNix
        };
    }

    /// <summary>
    /// Twilio is chosen when it is enabled and is either the active gateway or the only one of the
    /// two enabled. Vonage is chosen when it is enabled and Twilio is not active.
    /// </summary>
    public ISmsOtpGateway Resolve(SmsGatewaySettings settings)
    {
        // When both are enabled, Twilio is used only if it is the active gateway; otherwise Vonage.
        if (settings.TwilioEnabled && _gateways.TryGetValue(SmsGatewayType.Twilio, out var twilio))
        {
            if (settings.ActiveGateway == SmsGatewayType.Twilio || !settings.VonageEnabled)
            {
                return twilio;
            }
        }

        if (settings.VonageEnabled && _gateways.TryGetValue(SmsGatewayType.Vonage, out var vonage)
            && settings.ActiveGateway != SmsGatewayType.Twilio)
        {
            return vonage;
        }

        // This is reached only when neither Twilio nor Vonage was picked above. A gateway type
        // with no enable flag, such as MelroNix, counts as enabled.
        if (_gateways.TryGetValue(settings.ActiveGateway, out var active) && IsGatewayEnabled(settings, settings.ActiveGateway))
        {
            return active;
        }

        // The last resort is always MelroNix.
        return _gateways[SmsGatewayType.MelroNix];
    }

    private static bool IsGatewayEnabled(SmsGatewaySettings settings, SmsGatewayType type)
    {
        return type switch
        {
            SmsGatewayType.Twilio => settings.TwilioEnabled,
            SmsGatewayType.Vonage => settings.VonageEnabled,
            _ => true
        };
    }
}
