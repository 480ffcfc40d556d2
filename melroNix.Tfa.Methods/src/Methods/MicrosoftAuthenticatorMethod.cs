/*
 * Exposes the same TOTP verification as TotpAuthenticatorMethodBase under the
 * MicrosoftAuthenticator method type, and differs from the Google variant only in that type.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class MicrosoftAuthenticatorMethod : TotpAuthenticatorMethodBase
    {
        public MicrosoftAuthenticatorMethod(ITfaSettingsProvider settingsProvider, ITotpValidator totpValidator)
            : base(settingsProvider, totpValidator, TfaMethodType.MicrosoftAuthenticator)
        {
        }
    }
}
