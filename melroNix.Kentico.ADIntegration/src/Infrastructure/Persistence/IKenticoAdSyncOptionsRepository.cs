using melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence
{
    /// <summary>
    /// The stored AD options of each site (KenticoAdDbContext.AdSyncOptions).
    /// </summary>
    public interface IKenticoAdSyncOptionsRepository
    {
        /// <summary>
        /// The site's options, stored with their defaults first when there are none.
        /// </summary>
        KenticoAdSyncOptions GetOrCreateDefault(int siteId);

        void CreateOrUpdate(KenticoAdSyncOptions config);
    }
}
