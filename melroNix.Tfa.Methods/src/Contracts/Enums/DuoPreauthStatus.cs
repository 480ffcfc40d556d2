namespace melroNix.Tfa.Methods.Contracts.Enums
{
    /// <summary>
    /// Duo preauth results: "auth" is AccountActive, "enroll" is Enroll, "deny" is Inactive; anything else,
    /// including "allow" and errors, is Failed.
    /// </summary>
    public enum DuoPreauthStatus
    {
        Failed,
        AccountActive,
        Enroll,
        Inactive
    }
}
