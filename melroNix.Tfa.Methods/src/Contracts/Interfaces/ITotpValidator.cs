/*
 * Checks an entered code against a shared TOTP secret.
 */
namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITotpValidator
    {
        bool Validate(string secret, string code);
    }
}
