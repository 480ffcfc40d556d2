/*
 * Keeps a list of method display names as a JSON string array and edits it. Every edit parses the
 * stored text, changes the list, and serializes it again, comparing names without regard to case.
 * Bad or empty input reads as an empty list, and an empty list is written as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace melroNix.Kentico.MFA.Application.Services
{
    public static class MotfaMethodsJsonSerializer
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static IList<string> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            try
            {
                // Invalid JSON, or JSON that is not an array of strings, gives an empty list
                // rather than an exception, so a corrupt stored value reads as having no methods.
                return Serializer.Deserialize<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        public static string Serialize(IEnumerable<string> methods)
        {
            // Blank entries are dropped and names that differ only in case collapse to the first
            // one: [" ", "Email", "email"] becomes ["Email"]; an empty result is written as ""
            // rather than "[]".
            var list = methods?.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
            return list.Count == 0 ? string.Empty : Serializer.Serialize(list);
        }

        public static bool Contains(string json, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return false;
            }

            return Parse(json).Any(m => m.Equals(displayName, StringComparison.OrdinalIgnoreCase));
        }

        public static string Append(string json, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                // A blank name returns the input as it is, with null turned into an empty string.
                return json ?? string.Empty;
            }

            var list = Parse(json).ToList();
            if (list.Any(m => m.Equals(displayName, StringComparison.OrdinalIgnoreCase)))
            {
                // An existing name still causes a rewrite, which drops blanks and case duplicates
                // from the stored value.
                return Serialize(list);
            }

            list.Add(displayName);
            return Serialize(list);
        }

        public static string Remove(string json, string displayName)
        {
            // A null or blank name matches no entry, so this call then only normalises the list.
            return Serialize(Parse(json).Where(m => !m.Equals(displayName, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }
}
