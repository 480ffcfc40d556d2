/*
 * Registers the directory integration services in a dependency injection container: LDAP
 * connection settings and an options configurator as singletons, the directory sync library with
 * its defaults, and scoped services for connection testing, directory login and local user login.
 */
using AdSync.Net.Configuration;
using AdSync.Net.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Ad;
using melroNix.Kentico.ADIntegration.Infrastructure.Settings;

namespace melroNix.Kentico.ADIntegration.DependencyInjection
{
    public static class AdIntegrationServiceRegistrar
    {
        public static void Register(IServiceCollection services)
        {
            services.AddSingleton<ILdapConnectionSettingsService, LdapConnectionSettingsService>();
            services.AddSingleton<IConfigureOptions<AdSyncOptions>, LdapSettingsConfigureOptions>();
            // Any connection configured earlier is kept. Only the connection type is forced to
            // LDAP, and a missing Connection or Ldap object is created so later code can read them
            // without null checks.
            services.AddAdSync<object>(options =>
            {
                options.Connection = options.Connection ?? new AdConnectionOptions();
                options.Connection.Type = AdConnectionType.Ldap;
                options.Connection.Ldap = options.Connection.Ldap ?? new LdapConnectionOptions();
            });
            services.AddAdSyncDefaults<object>();
            services.AddScoped<IAdConnectionTestService, AdConnectionTestService>();
            services.AddScoped<IAdLoginService, AdLoginService>();
            services.AddScoped<IKenticoUserLoginService, KenticoUserLoginService>();
        }
    }
}
