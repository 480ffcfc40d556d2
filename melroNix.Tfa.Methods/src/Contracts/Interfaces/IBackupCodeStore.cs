/*
 * Asynchronously checks a user's backup code, answering true or false.
 */
using System.Threading;
using System.Threading.Tasks;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface IBackupCodeStore
    {
        Task<bool> ValidateAndConsumeAsync(string userId, string code, CancellationToken cancellationToken = default);
    }
}
