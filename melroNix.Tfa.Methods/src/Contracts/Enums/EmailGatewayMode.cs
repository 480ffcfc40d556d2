namespace melroNix.Tfa.Methods.Contracts.Enums
{
    /// <summary>
    /// Plugin sends through the hosted melroNix gateway; Custom generates the code here and mails it over SMTP.
    /// </summary>
    public enum EmailGatewayMode
    {
        Plugin,
        Custom
    }
}
