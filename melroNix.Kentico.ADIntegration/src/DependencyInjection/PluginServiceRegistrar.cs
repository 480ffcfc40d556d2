/*
 * Builds the plugin's root service container. It registers the edition-independent services, then
 * the edition-specific set and the directory-integration set. It then builds the provider and
 * stores it as the root in PluginServiceScope. Settings storage is chosen from the profile: either
 * a database-backed repository built over the bootstrap config store, or the bootstrap store
 * itself. Every registration made here is a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Services;
using Persistence = melroNix.Kentico.ADIntegration.Infrastructure.Persistence;
using melroNix.Kentico.ADIntegration.Infrastructure.Http;
using melroNix.Kentico.ADIntegration.Infrastructure.Logging;
using melroNix.Kentico.ADIntegration.Infrastructure.Network;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Infrastructure.Session;
using melroNix.Kentico.ADIntegration.Infrastructure.Settings;
using melroNix.Kentico.ADIntegration.Infrastructure.Configuration;
using melroNix.Kentico.ADIntegration.Infrastructure.Storage;
using melroNix.Kentico.ADIntegration.Infrastructure.Web;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.DependencyInjection
{
    public static class PluginServiceRegistrar
    {
        public static ServiceProvider BuildRootProvider(IPluginProfile profile)
        {
            var services = new ServiceCollection();
            Register(services, profile);
            var root = services.BuildServiceProvider();
            // Until this runs, PluginServiceScope.Current returns null unless a request scope has
            // been set.
            PluginServiceScope.ConfigureRoot(root);
            return root;
        }

        public static void Register(IServiceCollection services, IPluginProfile profile)
        {
            services.AddSingleton(profile);
            // Created here rather than by the container, so the same instance can be registered as
            // the bootstrap store and, when needed, as the settings repository.
            var bootstrapStore = Infrastructure.Storage.SettingsRepositoryFactory.CreateBootstrapStore(profile);
            services.AddSingleton<IBootstrapConfigStore>(bootstrapStore);
            if (profile.StorageType == StorageType.Database)
                services.AddSingleton<ISettingsRepository>(sp =>
                    new DatabaseSettingsRepository(sp.GetRequiredService<IBootstrapConfigStore>()));
            else
                services.AddSingleton<ISettingsRepository>((ISettingsRepository)bootstrapStore);
            services.AddSingleton<IHttpClientService, HttpClientService>();
            services.AddSingleton<IMacAddressHelper, MacAddressHelper>();
            services.AddSingleton<IPasswordHasher, PasswordHasher>();
            services.AddSingleton<IConfigCryptoService, ConfigCryptoService>();
            services.AddSingleton<ISessionAdminContext, SessionAdminContext>();
            services.AddSingleton<ISettingsSeedService, SettingsSeedService>();
            services.AddSingleton<IConnectionStringService, ConnectionStringService>();
            services.AddSingleton<IUiNotificationQueue, SessionUiNotificationQueue>();
            services.AddSingleton<PluginUiContext>();
            services.AddSingleton<IPluginLogger, FilePluginLogger>();

            services.AddSingleton<ITroubleshootService, TroubleshootService>();
            services.AddSingleton<IPluginAdminNotificationService, PluginAdminNotificationService>();

            services.AddSingleton<Persistence.IKenticoAdSyncOptionsRepository, Persistence.KenticoAdSyncOptionsRepository>();
            services.AddSingleton<Persistence.IKenticoUserMappingRepository, Persistence.KenticoUserMappingRepository>();
            services.AddSingleton<IUserAttributeMappingService, UserAttributeMappingService>();

            // These are registered after the common services; for any interface registered both
            // here and later, a single resolve returns the later registration.
            EditionServiceRegistrar.Register(services, profile);
            AdIntegrationServiceRegistrar.Register(services);
        }
    }
}
