using System.Collections.Generic;
using System.Text;

namespace AdSync.Net.Utilities
{
    /// <summary>
    /// Helper class for generating username strategies and filters for AD searches.
    /// </summary>
    public static class UsernameStrategyHelper
    {
        /// <summary>
        /// Generates a list of username formats to try for authentication.
        /// Supports: sAMAccountName, UPN (user@domain), DOMAIN\user
        /// </summary>
        /// <param name="username">The original username (may be in any format)</param>
        /// <param name="userBaseDn">The user base DN for extracting domain information</param>
        /// <returns>Array of username formats to try</returns>
        public static string[] GenerateUsernameStrategies(string username, string userBaseDn)
        {
            // The unchanged username is always the first entry.
            var strategies = new List<string>();

            // Try the username as-is first
            strategies.Add(username);

            // An input containing '@' is treated as a UPN and gets no extra forms, so the result
            // holds only the input.
            if (username.Contains("@"))
            {
                // UPN format - username is already in UPN format
            }
            else
            {
                // Extract domain from userBaseDN
                var domain = ExtractDomainFromUserBaseDN(userBaseDn);
                
                if (!string.IsNullOrEmpty(domain))
                {
                    // Add UPN format: username@domain
                    strategies.Add($"{username}@{domain}");
                    
                    // Add NetBIOS style: DOMAIN\username (uppercase domain)
                    strategies.Add($"{domain?.ToUpper()}\\{username}");
                }
            }

            return strategies.ToArray();
        }

        /// <summary>
        /// Generates the appropriate LDAP filter for searching by username.
        /// </summary>
        /// <param name="username">The username to search for</param>
        /// <param name="userBaseDn">The user base DN for extracting domain information</param>
        /// <returns>The LDAP filter string</returns>
        public static string GenerateUsernameFilter(string username, string userBaseDn)
        {
            // username must not be null, since Contains throws on it. The '@' test runs first, so
            // a value holding both '@' and '\' is searched as a UPN.
            if (username.Contains("@"))
            {
                // UPN format: user@domain -> search by userPrincipalName
                return $"(userPrincipalName={EscapeLdapFilterValue(username)})";
            }
            else if (username.Contains("\\") && username.Split('\\').Length > 1)
            {
                // DOMAIN\user format -> search by sAMAccountName (just the username part)
                return $"(sAMAccountName={EscapeLdapFilterValue(username.Split('\\')[1])})";
            }
            else
            {
                // Plain username -> try sAMAccountName first, then userPrincipalName as fallback
                var escapedUsername = EscapeLdapFilterValue(username);
                var domain = ExtractDomainFromUserBaseDN(userBaseDn);
                
                if (!string.IsNullOrEmpty(domain))
                {
                    return $"(|(sAMAccountName={escapedUsername})(userPrincipalName={escapedUsername}@{domain})(cn={escapedUsername}))";
                }
                
                // Without a domain the userPrincipalName clause is left out.
                return $"(|(sAMAccountName={escapedUsername})(cn={escapedUsername}))";
            }
        }

        /// <summary>
        /// Extracts domain from UserBaseDN (e.g. "OU=Users,OU=Company,DC=domain,DC=com" -> "domain.com")
        /// </summary>
        /// <param name="userBaseDN">The Active Directory base DN</param>
        /// <returns>The domain in dot notation (e.g., "domain.com")</returns>
        public static string ExtractDomainFromUserBaseDN(string userBaseDN)
        {
            // Null or empty input gives null, which callers read as no domain.
            if (string.IsNullOrEmpty(userBaseDN))
                return null;

            try
            {
                var domainParts = new List<string>();
                var parts = userBaseDN.Split(',');
                
                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    // The "DC=" prefix matches in any case. Components keep their DN order, so the
                    // left-most DC becomes the first label.
                    if (trimmed.Length >= 3 && string.Equals(trimmed.Substring(0, 3), "DC=", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        var dcValue = trimmed.Substring(3);
                        domainParts.Add(dcValue);
                    }
                }

                if (domainParts.Count > 0)
                {
                    return string.Join(".", domainParts);
                }
            }
            catch
            {
                // If extraction fails, return null and the caller will skip UPN strategies
            }

            return null;
        }

        /// <summary>
        /// Escapes characters that have special meaning in an LDAP search filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty values come back unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();
            foreach (var c in value)
            {
                // Each special character becomes a backslash and its two-digit hex code, so "a*b"
                // becomes "a\2ab". The backslash is escaped too, so a backslash in the input is
                // never read as the start of an escape.
                switch (c)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
