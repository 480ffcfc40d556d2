/*
 * Assembles the plugin's whole container from a profile: shared infrastructure services first,
 * then the edition, two-factor and Kentico sets through their own registrars. The profile's
 * storage type decides where settings live. With database storage, a DatabaseSettingsRepository
 * wraps the bootstrap store and the database initializer and MOTFA repositories are added;
 * otherwise the bootstrap store itself serves as the settings repository. BuildRootProvider turns
 * the collection into a provider and publishes it as PluginServiceScope.Root before returning it.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Services;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Configuration;
using melroNix.Kentico.MFA.Infrastructure.Data;
using melroNix.Kentico.MFA.Infrastructure.Http;
using melroNix.Kentico.MFA.Infrastructure.Logging;
using melroNix.Kentico.MFA.Infrastructure.Network;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Session;
using melroNix.Kentico.MFA.Infrastructure.Settings;
using melroNix.Kentico.MFA.Infrastructure.Storage;
using melroNix.Kentico.MFA.Infrastructure.Web;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class PluginServiceRegistrar
    {
        public static ServiceProvider BuildRootProvider(IPluginProfile profile)
        {
            var services = new ServiceCollection();
            Register(services, profile);
            // The provider is stored as the root before it is returned, so
            // PluginServiceScope.Current and Resolve can reach it as soon as this call finishes.
            var provider = services.BuildServiceProvider();
            PluginServiceScope.ConfigureRoot(provider);
            return provider;
        }

        public static void Register(IServiceCollection services, IPluginProfile profile)
        {
            services.AddSingleton(profile);

            // The bootstrap store is created once, eagerly, and shared as a single instance. The
            // database branch resolves it as IBootstrapConfigStore, so it must be registered under
            // that type.
            var bootstrapStore = SettingsRepositoryFactory.CreateBootstrapStore(profile);
            services.AddSingleton(bootstrapStore);

            if (profile.StorageType == StorageType.Database)
            {
                services.AddSingleton<ISettingsRepository>(sp =>
                    new DatabaseSettingsRepository(sp.GetRequiredService<IBootstrapConfigStore>()));
                services.AddSingleton<IPluginDatabaseInitializer, PluginDatabaseInitializer>();
                services.AddSingleton<IMotfaSettingsRepository, MotfaSettingsRepository>();
                services.AddSingleton<IMotfaUserRepository, MotfaUserRepository>();
            }
            else
            {
                // The cast requires the bootstrap store to also implement ISettingsRepository; if
                // it does not, an InvalidCastException is thrown here, during registration.
                services.AddSingleton<ISettingsRepository>((ISettingsRepository)bootstrapStore);
            }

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

            EditionServiceRegistrar.Register(services, profile);
            TfaServiceRegistrar.Register(services, profile);
            KenticoServiceRegistrar.Register(services);
        }
    }
}
