/*
 * Supplies a fixed table of fifteen application field names mapped to LDAP attribute names, for
 * example Username to sAMAccountName and LastName to sn.
 */
using System.Collections.Generic;

namespace AdSync.Net.Utilities
{
    public static class AttributeMappingHelper
    {
        /// <summary>
        /// Each call builds a new dictionary, so a caller may edit its copy freely; keys use the
        /// default case-sensitive comparer, so looking up "email" finds nothing.
        /// </summary>
        public static Dictionary<string, string> GetMappings()
        {
            return new Dictionary<string, string>
            {
                { "Username", "sAMAccountName" },
                { "Email", "mail" },
                { "FirstName", "givenName" },
                { "LastName", "sn" },
                { "DisplayName", "displayName" },
                { "Phone", "telephoneNumber" },
                { "Mobile", "mobile" },
                { "Department", "department" },
                { "Title", "title" },
                { "Company", "company" },
                { "Manager", "manager" },
                { "Office", "physicalDeliveryOfficeName" },
                { "CustomField1", "customAttribute1" },
                { "CustomField2", "customAttribute2" },
                { "CustomField3", "customAttribute3" }
            };
        }
    }
}
