namespace melroNix.Tfa.Methods.Contracts.Enums
{
    /// <summary>
    /// Plugin is the hosted melroNix gateway under the name the plug-in uses.
    /// </summary>
    public enum SmsGatewayType
    {
        MelroNix,
        Twilio,
        Vonage,
        Plugin = MelroNix
    }
}
