/*
 * Picks the SMS gateway that matches the given SMS settings.
 */
using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ISmsOtpGatewayResolver
    {
        ISmsOtpGateway Resolve(SmsGatewaySettings settings);
    }
}
