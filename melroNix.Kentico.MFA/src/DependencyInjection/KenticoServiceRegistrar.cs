/*
 * Adds the Kentico-facing services: the platform auth service as one process-wide instance, and
 * the login evaluator and login flow service as scoped, so each service scope gets its own.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Services;
using melroNix.Kentico.MFA.Infrastructure.Kentico;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class KenticoServiceRegistrar
    {
        public static void Register(IServiceCollection services)
        {
            services.AddSingleton<IPlatformAuthService, KenticoPlatformAuthService>();
            services.AddScoped<IKenticoLoginEvaluator, KenticoLoginEvaluator>();
            services.AddScoped<IKenticoLoginFlowService, KenticoLoginFlowService>();
        }
    }
}
