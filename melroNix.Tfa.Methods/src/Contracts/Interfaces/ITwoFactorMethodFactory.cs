/*
 * Returns the method object registered for a method type.
 */
using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITwoFactorMethodFactory
    {
        ITwoFactorMethod GetMethod(TfaMethodType methodType);
    }
}
