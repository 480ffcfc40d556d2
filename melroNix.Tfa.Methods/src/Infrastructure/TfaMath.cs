/*
 * Clamps an integer into an inclusive range, so Clamp(12, 1, 10) gives 10.
 */
using System;

namespace melroNix.Tfa.Methods.Infrastructure
{
    internal static class TfaMath
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
