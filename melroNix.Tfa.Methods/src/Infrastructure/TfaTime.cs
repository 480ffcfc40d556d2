/*
 * Returns the current UTC time as whole milliseconds since the Unix epoch, with fractions
 * truncated.
 */
using System;

namespace melroNix.Tfa.Methods.Infrastructure
{
    internal static class TfaTime
    {
        public static long UnixTimeMilliseconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
