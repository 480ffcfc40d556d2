/*
 * The two-factor methods the factory can hand out, one value each.
 */
namespace melroNix.Tfa.Methods.Contracts.Enums
{
    public enum TfaMethodType
    {
        GoogleAuthenticator,
        MicrosoftAuthenticator,
        EmailOtp,
        SmsOtp,
        DuoPush,
        DuoPasscode,
        BackupCode
    }
}
