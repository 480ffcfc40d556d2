/*
 * Maps the four core Kentico user fields (Username, Email, FirstName, LastName) to AD attribute
 * names per site, stored through IKenticoUserMappingRepository. Reads start from built-in defaults
 * and overlay only valid stored rows for those four fields. A repository error keeps whatever has
 * been built so far and logs a warning. Saves always write all four rows, substituting the default
 * for any blank attribute, so the stored set is complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Settings
{
    /// <summary>
    /// Basic profile-mapping helper.
    ///
    /// Profile mapping is intentionally limited to the core user values:
    /// Username, Email, FirstName and LastName.
    /// </summary>
    public sealed class UserAttributeMappingService : IUserAttributeMappingService
    {
        public const string Username = "Username";
        public const string Email = "Email";
        public const string FirstName = "FirstName";
        public const string LastName = "LastName";

        /// <summary>
        /// Allow-list checked by IsBasicKey; stored rows for any other Kentico attribute are
        /// skipped on read.
        /// </summary>
        private static readonly string[] BasicKeys =
        {
            Username,
            Email,
            FirstName,
            LastName
        };

        /// <summary>
        /// Case-insensitive, so lookups by "email" or "EMAIL" also find the Email default.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Username] = "sAMAccountName",
                [Email] = "mail",
                [FirstName] = "givenName",
                [LastName] = "sn"
            };

        private readonly IKenticoUserMappingRepository _repository;
        private readonly IPluginLogger _logger;

        public UserAttributeMappingService(
            IKenticoUserMappingRepository repository,
            IPluginLogger logger)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // The logger may be null; every log call here goes through ?. .
            _logger = logger;
        }

        /// <summary>
        /// Returns basic mappings using the fixed Kentico user-object keys.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetBasicMappings(int siteId = 0)
        {
            // Copied with its own case-insensitive comparer, so callers cannot change the shared
            // Defaults. A stored key that differs only in case replaces the default's value
            // instead of adding a second entry.
            var result = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);

            try
            {
                var rows = _repository.GetAllBySiteId(siteId);
                if (rows == null || rows.Count == 0)
                {
                    return result;
                }

                foreach (var row in rows)
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.KenticoAttribute))
                    {
                        continue;
                    }

                    if (!IsBasicKey(row.KenticoAttribute))
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(row.ADAttribute))
                    {
                        continue;
                    }

                    // Key and value are trimmed. A row for " email " replaces the Email value, and
                    // the dictionary key keeps its default casing. If two rows map the same field,
                    // the later one wins.
                    result[row.KenticoAttribute.Trim()] = row.ADAttribute.Trim();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("[Profile Mapping] Failed to load mappings; using defaults. " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves Username, Email, First Name and Last Name AD attributes.
        /// </summary>
        public void SaveBasicMappings(
            string usernameAdAttribute,
            string emailAdAttribute,
            string firstNameAdAttribute,
            string lastNameAdAttribute,
            int siteId = 0)
        {
            // The order matters: the log message below reads mappings[0] to [3] as Username,
            // Email, FirstName and LastName.
            var mappings = new List<KenticoUserMapping>
            {
                CreateRow(siteId, Username, usernameAdAttribute, Defaults[Username]),
                CreateRow(siteId, Email, emailAdAttribute, Defaults[Email]),
                CreateRow(siteId, FirstName, firstNameAdAttribute, Defaults[FirstName]),
                CreateRow(siteId, LastName, lastNameAdAttribute, Defaults[LastName])
            };

            _repository.CreateOrUpdateBatch(siteId, mappings);

            _logger?.LogInformation(
                "[Profile Mapping] Basic mappings saved (" +
                "Username=" + mappings[0].ADAttribute + ", " +
                "Email=" + mappings[1].ADAttribute + ", " +
                "FirstName=" + mappings[2].ADAttribute + ", " +
                "LastName=" + mappings[3].ADAttribute + ").");
        }

        private static KenticoUserMapping CreateRow(
            int siteId,
            string kenticoAttribute,
            string adAttribute,
            string fallbackAdAttribute)
        {
            // Example: "  mail " is stored as "mail", and null or "   " for LastName stores "sn".
            return new KenticoUserMapping
            {
                SiteId = siteId,
                KenticoAttribute = kenticoAttribute,
                ADAttribute = string.IsNullOrWhiteSpace(adAttribute)
                    ? fallbackAdAttribute
                    : adAttribute.Trim()
            };
        }

        private static bool IsBasicKey(string kenticoAttribute)
        {
            // Expects a non-null value because it is trimmed here; GetBasicMappings filters out
            // blank attributes before calling.
            return BasicKeys.Any(key =>
                string.Equals(key, kenticoAttribute.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
