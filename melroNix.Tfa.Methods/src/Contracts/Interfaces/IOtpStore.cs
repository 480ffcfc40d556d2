/*
 * Keyed store for one-time codes with a UTC expiry. Validation answers true or false for the given
 * key and code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface IOtpStore
    {
        Task StoreAsync(string key, string otp, DateTime expirationUtc, CancellationToken cancellationToken = default);

        Task<bool> ValidateAndConsumeAsync(string key, string otp, CancellationToken cancellationToken = default);
    }
}
