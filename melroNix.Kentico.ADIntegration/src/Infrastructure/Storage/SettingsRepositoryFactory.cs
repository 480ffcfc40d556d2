/*
 * Chooses the settings store from the profile's StorageType. Database storage wraps a file store
 * in DatabaseSettingsRepository, and every other type uses the config file directly. The bootstrap
 * store is always the config file, so values such as the connection string name are read from the
 * file in every storage mode.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Storage
{
    public static class SettingsRepositoryFactory
    {
        public static ISettingsRepository Create(IPluginProfile profile)
        {
            switch (profile.StorageType)
            {
                case StorageType.Database:
                    var fileStore = new FileSettingsRepository(profile);
                    return new DatabaseSettingsRepository(fileStore);
                default:
                    return new FileSettingsRepository(profile);
            }
        }

        public static IBootstrapConfigStore CreateBootstrapStore(IPluginProfile profile)
        {
            // Each call builds a new file store; separate instances share only the underlying
            // file.
            return new FileSettingsRepository(profile);
        }
    }
}
