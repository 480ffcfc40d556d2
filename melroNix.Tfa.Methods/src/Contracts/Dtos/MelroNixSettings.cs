namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    /// <summary>
    /// The hosted melroNix gateway. HostName may carry its scheme ("https://login.example").
    /// </summary>
    public sealed class MelroNixSettings
    {
        public string HostName { get; set; }
        public string CustomerKey { get; set; }
        public string ApiKey { get; set; }
        public string ChallengePath { get; set; } = "/moas/api/auth/challenge";
        public string ValidatePath { get; set; } = "/moas/api/auth/validate";

        public bool IsConfigured => !string.IsNullOrWhiteSpace(CustomerKey) && !string.IsNullOrWhiteSpace(ApiKey);
    }
}
