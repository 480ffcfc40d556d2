/*
 * Holds the default 30-second HTTP timeout, both as seconds and as a TimeSpan.
 */
using System;

namespace melroNix.Tfa.Methods.Infrastructure.Http
{
    internal static class TfaHttpDefaults
    {
        public const int DefaultTimeoutSeconds = 30;

        public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
    }
}
