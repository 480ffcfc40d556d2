/*
 * Checks a TOTP code against a shared secret with the Google.Authenticator library, returning
 * false at once when either value is blank instead of passing it on.
 */
using Google.Authenticator;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Totp
{
    public sealed class GoogleTotpValidator : ITotpValidator
    {
        private readonly TwoFactorAuthenticator _authenticator = new TwoFactorAuthenticator();

        public bool Validate(string secret, string code)
        {
            if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            return _authenticator.ValidateTwoFactorPIN(secret, code, false);
        }
    }
}
