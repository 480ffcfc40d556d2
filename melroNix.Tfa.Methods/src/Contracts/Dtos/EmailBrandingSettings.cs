namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    /// <summary>
    /// BodyTemplate takes the placeholders {{OTP}}, {{OTP_EXPIRY}}, {{USERNAME}}, {{EMAIL}}, {{FIRSTNAME}},
    /// {{LASTNAME}} and {{DISPLAYNAME}}.
    /// </summary>
    public sealed class EmailBrandingSettings
    {
        public string Subject { get; set; }
        public string BodyTemplate { get; set; }
        public string LogoUrl { get; set; }
    }
}
