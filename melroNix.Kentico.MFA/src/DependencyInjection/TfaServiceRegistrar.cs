/*
 * Registers two-factor services only when settings are stored in the database; other storage types
 * add none of them. Most are scoped, so each service scope builds its own methods container and
 * TfaService. The settings provider and the rate limiter are single process-wide instances.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Services;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Infrastructure.Session;
using melroNix.Kentico.MFA.Infrastructure.Tfa;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.DependencyInjection;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class TfaServiceRegistrar
    {
        public static void Register(IServiceCollection services, IPluginProfile profile)
        {
            if (profile.StorageType != StorageType.Database)
            {
                return;
            }

            services.AddSingleton<MotfaTfaSettingsProvider>();
            services.AddSingleton<ITfaSettingsProvider>(sp => sp.GetRequiredService<MotfaTfaSettingsProvider>());

            // The container is built once per scope from the settings provider; the factory below
            // resolves it as TfaMethodsContainer to expose its method factory.
            services.AddScoped(sp =>
            {
                var settings = sp.GetRequiredService<ITfaSettingsProvider>();
                return new TfaMethodsBuilder()
                    .UseSettingsProvider(settings)
                    .Build();
            });

            services.AddScoped<ITwoFactorMethodFactory>(sp => sp.GetRequiredService<TfaMethodsContainer>().Factory);
            services.AddScoped<ITwoFactorMethodOrchestrator, TwoFactorMethodOrchestrator>();
            services.AddSingleton<ITfaRateLimiter, TfaRateLimiter>();
            services.AddScoped<IMOSessionStore, MOSessionStore>();
            services.AddScoped<ITfaInvocationEvaluator, TfaInvocationEvaluator>();
            // One TfaService per scope backs all three interfaces, so within a scope they resolve
            // to the same instance.
            services.AddScoped<TfaService>();
            services.AddScoped<ITfaService>(sp => sp.GetRequiredService<TfaService>());
            services.AddScoped<ITfaPolicyService>(sp => sp.GetRequiredService<TfaService>());
            services.AddScoped<ITfaAdminSettingsService>(sp => sp.GetRequiredService<TfaService>());
        }
    }
}
