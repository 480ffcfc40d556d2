using System;
using AdSync.Net.Configuration;
using AdSync.Net.Interfaces;
using AdSync.Net.Providers;
using AdSync.Net.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace AdSync.Net.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the options, the directory reader and writer, AdService and AdSyncService for
        /// TAppUser. The reader follows Connection.Type: Graph gives GraphReader, Ldap gives LdapReader.
        /// </summary>
        public static IServiceCollection AddAdSync<TAppUser>(this IServiceCollection services, Action<AdSyncOptions> configure) where TAppUser : class
        {
            services.Configure(configure);
            services.AddScoped<ILdapConnectionManager, LdapConnectionManager>();
            services.AddScoped<IAdReader>(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AdSyncOptions>>();
                return options.Value.Connection?.Type == AdConnectionType.Graph
                    ? new GraphReader(options)
                    : new LdapReader(options, sp.GetRequiredService<ILdapConnectionManager>());
            });
            services.AddScoped<IAdWriter, LdapWriter>();
            services.AddScoped<AdService>();
            services.AddScoped<AdSyncService<TAppUser>>();
            return services;
        }

        /// <summary>
        /// Registers the default mapper, the in-memory user and group stores and the in-memory audit
        /// logger, each only where the application has not registered its own.
        /// </summary>
        public static IServiceCollection AddAdSyncDefaults<TAppUser>(this IServiceCollection services) where TAppUser : class
        {
            services.TryAddSingleton<IUserMapper<TAppUser>, DefaultUserMapper<TAppUser>>();
            services.TryAddSingleton<IUserStore<TAppUser>, InMemoryUserStore<TAppUser>>();
            services.TryAddSingleton<IGroupStore, InMemoryGroupStore>();
            services.TryAddSingleton<IAuditLogger, DefaultAuditLogger>();
            return services;
        }
    }
}
