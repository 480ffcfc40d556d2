/*
 * Logging sink for the TFA library; an error entry may carry an exception.
 */
using System;

namespace melroNix.Tfa.Methods.Contracts.Interfaces
{
    public interface ITfaLogger
    {
        void LogInformation(string message);

        void LogWarning(string message);

        void LogError(string message, Exception exception = null);
    }
}
