/*
 * Stores site-scoped pairs of Kentico attribute and AD attribute in the plugin's own table. Each
 * method opens a fresh context from the connection string name saved in the bootstrap store and
 * disposes it before returning, so no entities stay tracked between calls and nothing runs until
 * that setup step has been completed.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Configuration;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence
{
    public sealed class KenticoUserMappingRepository : IKenticoUserMappingRepository
    {
        private readonly IBootstrapConfigStore _bootstrap;

        public KenticoUserMappingRepository(IBootstrapConfigStore bootstrap)
        {
            _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        }

        public IReadOnlyList<KenticoUserMapping> GetAllBySiteId(int siteId)
        {
            using (var context = CreateContext())
            {
                // ToList materializes the rows while the context is still open.
                return context.UserMappings
                    .Where(m => m.SiteId == siteId)
                    .ToList();
            }
        }

        public KenticoUserMapping GetById(int id)
        {
            using (var context = CreateContext())
            {
                // Returns null when no row has the id.
                return context.UserMappings.FirstOrDefault(m => m.Id == id);
            }
        }

        public void CreateOrUpdate(KenticoUserMapping mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException(nameof(mapping));
            }

            using (var context = CreateContext())
            {
                // A positive Id is matched by Id; otherwise by the site and attribute pair,
                // compared in the database, so its case rules depend on the database collation.
                var existing = mapping.Id > 0
                    ? context.UserMappings.FirstOrDefault(m => m.Id == mapping.Id)
                    : context.UserMappings.FirstOrDefault(
                        m => m.SiteId == mapping.SiteId
                            && m.KenticoAttribute == mapping.KenticoAttribute);

                if (existing == null)
                {
                    context.UserMappings.Add(mapping);
                }
                else
                {
                    // The existing row takes all three fields from the argument, so an update by
                    // Id can also move a mapping to another site or attribute.
                    existing.SiteId = mapping.SiteId;
                    existing.KenticoAttribute = mapping.KenticoAttribute;
                    existing.ADAttribute = mapping.ADAttribute;
                }

                context.SaveChanges();
            }
        }

        public void CreateOrUpdateBatch(int siteId, IReadOnlyList<KenticoUserMapping> mappings)
        {
            if (mappings == null)
            {
                throw new ArgumentNullException(nameof(mappings));
            }

            using (var context = CreateContext())
            {
                // Loaded once, then matched in memory by trimmed attribute name ignoring case; new
                // rows are added to this list so a later duplicate in the same batch updates them,
                // e.g. "Email" then "email" yields one row with the second entry's AD attribute.
                var existingForSite = context.UserMappings.Where(m => m.SiteId == siteId).ToList();
                foreach (var mapping in mappings)
                {
                    // Null entries and blank attribute names are skipped silently; the Id and
                    // SiteId of incoming entries are ignored in favour of siteId.
                    if (mapping == null || string.IsNullOrWhiteSpace(mapping.KenticoAttribute))
                    {
                        continue;
                    }

                    var attr = mapping.KenticoAttribute.Trim();
                    var existing = existingForSite.FirstOrDefault(
                        m => string.Equals(m.KenticoAttribute, attr, StringComparison.OrdinalIgnoreCase));

                    if (existing == null)
                    {
                        var created = new KenticoUserMapping
                        {
                            SiteId = siteId,
                            KenticoAttribute = attr,
                            ADAttribute = mapping.ADAttribute ?? string.Empty
                        };
                        context.UserMappings.Add(created);
                        existingForSite.Add(created);
                    }
                    else
                    {
                        existing.ADAttribute = mapping.ADAttribute ?? string.Empty;
                    }
                }

                context.SaveChanges();
            }
        }

        public void Delete(int id)
        {
            using (var context = CreateContext())
            {
                var existing = context.UserMappings.FirstOrDefault(m => m.Id == id);
                if (existing == null)
                {
                    // Deleting a missing id is a no-op.
                    return;
                }

                context.UserMappings.Remove(existing);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no name is stored or it no longer resolves, which
        /// every public method then surfaces to its caller.
        /// </summary>
        private KenticoAdDbContext CreateContext()
        {
            var connectionStringName = _bootstrap.Get("ConnectionStringName");
            var connectionString = ConnectionStringService.ResolveConnectionString(connectionStringName);

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("Database connection string is not configured. Complete the database setup step first.");
            }

            return new KenticoAdDbContext(connectionString);
        }
    }
}
