/*
 * Supplies the current TFA settings, either synchronously or asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITfaSettingsProvider
    {
        TfaSettings GetSettings();

        Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default);
    }
}
