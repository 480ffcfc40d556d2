using System.Collections.Generic;
using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence
{
    /// <summary>
    /// The stored Kentico-to-AD attribute mappings of each site (KenticoAdDbContext.UserMappings).
    /// </summary>
    public interface IKenticoUserMappingRepository
    {
        IReadOnlyList<KenticoUserMapping> GetAllBySiteId(int siteId);

        /// <summary>
        /// Matches each mapping to the site's row by Kentico attribute, ignoring case.
        /// </summary>
        void CreateOrUpdateBatch(int siteId, IReadOnlyList<KenticoUserMapping> mappings);
    }
}
