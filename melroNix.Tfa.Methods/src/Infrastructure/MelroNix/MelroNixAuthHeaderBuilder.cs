/*
 * Builds the two authentication header values. The first is the current Unix time in milliseconds.
 * The second is a lowercase hex SHA-512 digest of the customer key, that same timestamp and the
 * API key, joined in that order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using melroNix.Tfa.Methods.Contracts.Dtos;

namespace melroNix.Tfa.Methods.Infrastructure.MelroNix;

internal static class MelroNixAuthHeaderBuilder
{
    public static (string Timestamp, string HashedApiKey) Build(string customerKey, string apiKey)
    {
        var timestamp = TfaTime.UnixTimeMilliseconds().ToString();
        var concatenated = customerKey + timestamp + apiKey;
        byte[] hash;
        using (var sha512 = SHA512.Create())
        {
            hash = sha512.ComputeHash(Encoding.UTF8.GetBytes(concatenated));
        }

        // The 64 hash bytes become 128 lowercase hex characters once the dashes are removed.
        var hashedApiKey = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();

        return (timestamp, hashedApiKey);
    }
}
