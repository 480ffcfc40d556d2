using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.DependencyInjection
{
    /// <summary>
    /// What <see cref="TfaMethodsBuilder"/> builds: the factory of the registered methods.
    /// </summary>
    public sealed class TfaMethodsContainer
    {
        public TfaMethodsContainer(ITwoFactorMethodFactory factory)
        {
            Factory = factory;
        }

        public ITwoFactorMethodFactory Factory { get; }
    }
}
