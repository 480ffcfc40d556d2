using System;

namespace melroNix.Tfa.Methods.Contracts.Exceptions
{
    /// <summary>
    /// An outbound request named a host that is not in AllowedHosts; it was not sent.
    /// </summary>
    public sealed class UnknownHostException : Exception
    {
        public UnknownHostException(string host)
            : base($"Host '{host}' is not in the allowed hosts list.")
        {
            Host = host;
        }

        public string Host { get; }
    }
}
