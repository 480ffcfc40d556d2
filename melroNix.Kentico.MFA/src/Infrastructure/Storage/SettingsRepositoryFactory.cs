using System.Linq;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Infrastructure.Storage
{
    public static class SettingsRepositoryFactory
    {
        /// <summary>
        /// Creates the configured storage implementation. Database mode reads its connection
        /// metadata from the file-backed bootstrap store.
        /// </summary>
        public static ISettingsRepository Create(IPluginProfile profile)
        {
            // Database mode still wraps a file repository, which supplies IsDbInitialized and
            // ConnectionStringName. Every call builds new instances over the same file path.
            if (profile.StorageType == StorageType.Database)
            {
                return new DatabaseSettingsRepository(new FileSettingsRepository(profile));
            }

            return new FileSettingsRepository(profile);
        }

        /// <summary>
        /// Bootstrap/connection metadata is always persisted to the plugin's file-backed config,
        /// regardless of StorageType.
        /// </summary>
        public static IBootstrapConfigStore CreateBootstrapStore(IPluginProfile profile)
        {
            return new FileSettingsRepository(profile);
        }
    }
}
