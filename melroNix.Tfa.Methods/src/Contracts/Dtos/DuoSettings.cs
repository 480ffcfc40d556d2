/*
 * Duo keys and host; all three must be non-blank before Duo is called.
 */
namespace melroNix.Tfa.Methods.Contracts.Dtos
{
    public sealed class DuoSettings
    {
        public string IntegrationKey { get; set; }
        public string SecretKey { get; set; }
        public string ApiHost { get; set; }
    }
}
