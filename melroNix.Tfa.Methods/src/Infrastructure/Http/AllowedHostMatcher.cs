/*
 * Decides whether a host passes an allow-list. A null list, or one holding only blank entries,
 * allows any host. Otherwise the host must equal some trimmed entry, ignoring case; the host
 * itself is not trimmed.
 */
using System;
using System.Collections.Generic;

namespace melroNix.Tfa.Methods.Infrastructure.Http;

internal static class AllowedHostMatcher
{
    public static bool IsAllowed(string host, IEnumerable<string>? allowedHosts)
    {
        if (allowedHosts is null)
        {
            return true;
        }

        var hasAnyEntry = false;
        foreach (var value in allowedHosts)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            hasAnyEntry = true;
            if (string.Equals(host, value.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return !hasAnyEntry;
    }
}
