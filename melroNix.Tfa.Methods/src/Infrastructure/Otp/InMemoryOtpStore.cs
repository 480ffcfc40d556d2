/*
 * Keeps one-time codes in a concurrent dictionary, each with an expiry time, and a new code
 * replaces any earlier code for the same key. Every store and validation first sweeps out expired
 * entries. Validation takes the entry out before comparing, so a correct code succeeds only once.
 * A wrong code puts the entry back for another try.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Otp;

/// <summary>
/// In-process OTP store that keeps codes in memory until they expire.
/// </summary>
public sealed class InMemoryOtpStore : IOtpStore
{
    private readonly ConcurrentDictionary<string, OtpEntry> _store = new();

    public Task StoreAsync(string key, string otp, DateTime expirationUtc, CancellationToken cancellationToken = default)
    {
        RemoveExpiredEntries();
        _store[key] = new OtpEntry
        {
            Otp = otp,
            ExpirationUtc = expirationUtc
        };
        return Task.CompletedTask;
    }

    public Task<bool> ValidateAndConsumeAsync(string key, string otp, CancellationToken cancellationToken = default)
    {
        RemoveExpiredEntries();

        // Because the entry is removed first, two concurrent checks of the same key cannot both
        // succeed.
        if (!_store.TryRemove(key, out var entry))
        {
            return Task.FromResult(false);
        }

        // Expiry is checked again because the sweep used an earlier timestamp; an expired entry is
        // not put back.
        if (DateTime.UtcNow >= entry.ExpirationUtc)
        {
            return Task.FromResult(false);
        }

        var leftBytes = Encoding.UTF8.GetBytes(entry.Otp);
        var rightBytes = Encoding.UTF8.GetBytes(otp ?? string.Empty);
        if (!FixedTimeEquals(leftBytes, rightBytes))
        {
            // TryAdd does not overwrite, so a code stored for this key in the meantime wins over
            // the old entry.
            _store.TryAdd(key, entry);
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        // Each byte pair's XOR is ORed into diff, which stays zero only if all pairs match; the
        // loop runs the full length wherever a difference occurs.
        var diff = 0;
        for (var i = 0; i < left.Length; i++)
        {
            diff |= left[i] ^ right[i];
        }

        return diff == 0;
    }

    private void RemoveExpiredEntries()
    {
        var now = DateTime.UtcNow;
        foreach (var key in _store.Keys)
        {
            if (!_store.TryGetValue(key, out var entry))
            {
                continue;
            }

            // Removes only the entry read here, not a newer code stored for the key meanwhile.
            if (now >= entry.ExpirationUtc)
            {
                ((ICollection<KeyValuePair<string, OtpEntry>>)_store).Remove(new KeyValuePair<string, OtpEntry>(key, entry));
            }
        }
    }
}

internal sealed class OtpEntry
{
    public string Otp { get; set; } = string.Empty;
    public DateTime ExpirationUtc { get; set; }
}
