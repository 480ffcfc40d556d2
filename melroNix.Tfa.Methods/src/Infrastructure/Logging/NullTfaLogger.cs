/*
 * Implements the logger contract with three methods that do nothing, so every message and
 * exception passed in is discarded.
 */
using System;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Logging;

public sealed class NullTfaLogger : ITfaLogger
{
    public void LogInformation(string message)
    {
    }

    public void LogWarning(string message)
    {
    }

    public void LogError(string message, Exception exception = null)
    {
    }
}
