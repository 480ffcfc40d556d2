/*
 * Registers the shared TOTP check under the GoogleAuthenticator method type, with all behaviour
 * coming from TotpAuthenticatorMethodBase and the injected ITotpValidator.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class GoogleAuthenticatorMethod : TotpAuthenticatorMethodBase
    {
        public GoogleAuthenticatorMethod(ITfaSettingsProvider settingsProvider, ITotpValidator totpValidator)
            : base(settingsProvider, totpValidator, TfaMethodType.GoogleAuthenticator)
        {
        }
    }
}
