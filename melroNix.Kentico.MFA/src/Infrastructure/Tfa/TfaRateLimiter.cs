/*
 * Gives each bucket key a counter and a window start. TryAcquire admits up to maxAttempts calls
 * per window, and Reset discards the bucket so the next call opens a fresh window.
 */
using System;
using System.Collections.Concurrent;
using melroNix.Kentico.MFA.Application.Ports;

namespace melroNix.Kentico.MFA.Infrastructure.Tfa
{
    /// <summary>
    /// Process-local fixed-window attempt limiter.
    /// </summary>
    public sealed class TfaRateLimiter : ITfaRateLimiter
    {
        private readonly ConcurrentDictionary<string, BucketState> _buckets = new ConcurrentDictionary<string, BucketState>();

        public bool TryAcquire(string bucketKey, int maxAttempts, int windowSeconds)
        {
            // Invalid arguments turn off limiting for that call: it is allowed and no bucket is
            // created.
            if (string.IsNullOrWhiteSpace(bucketKey) || maxAttempts <= 0 || windowSeconds <= 0)
            {
                return true;
            }

            var now = DateTime.UtcNow;
            var bucket = _buckets.GetOrAdd(bucketKey, _ => new BucketState
            {
                WindowStartUtc = now
            });

            lock (bucket)
            {
                // With a maximum of 3 and a 60-second window, calls at 0, 10 and 20 seconds pass,
                // a call at 30 is refused, and one at 61 starts a new window. A call exactly 60
                // seconds in does not reset the window, and refused calls are not counted.
                if ((now - bucket.WindowStartUtc).TotalSeconds > windowSeconds)
                {
                    bucket.WindowStartUtc = now;
                    bucket.Count = 0;
                }

                if (bucket.Count >= maxAttempts)
                {
                    return false;
                }

                bucket.Count++;
                return true;
            }
        }

        public void Reset(string bucketKey)
        {
            if (string.IsNullOrWhiteSpace(bucketKey))
            {
                return;
            }

            _buckets.TryRemove(bucketKey, out _);
        }

        private sealed class BucketState
        {
            public int Count;
            public DateTime WindowStartUtc;
        }
    }
}
