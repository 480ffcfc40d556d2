/*
 * Selects which Vonage API version the SMS settings target.
 */
namespace melroNix.Tfa.Methods.Contracts.Enums
{
    public enum VonageApiVersion
    {
        V1,
        V2
    }
}
