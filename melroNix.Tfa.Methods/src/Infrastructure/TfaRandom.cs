/*
 * Hands out random integers from one shared System.Random, locking it because that class is not
 * thread-safe.
 */
using System;

namespace melroNix.Tfa.Methods.Infrastructure
{
    internal static class TfaRandom
    {
        private static readonly System.Random Random = new System.Random();

        public static int Next(int maxExclusive)
        {
            lock (Random)
            {
                return Random.Next(maxExclusive);
            }
        }
    }
}
