/*
 * Outcome codes carried by a two-factor operation result.
 */
namespace melroNix.Tfa.Methods.Contracts.Enums
{
    public enum TfaResultStatus
    {
        Success,
        Failed,
        InvalidCode,
        GatewayNotConfigured,
        Enroll,
        Inactive
    }
}
