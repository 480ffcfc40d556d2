/*
 * Picks the service set for the plugin's edition and adds it to the container. Trial gets its own
 * onboarding steps and pipeline, the registration API client and the trial use cases. Premium and
 * Enterprise share one paid set built on the paid API, the login and license channels, the
 * maintenance services and a job scheduler. Both sets fill the same application interfaces (login,
 * license activation, account setup, contact query and onboarding pipeline), so callers resolve
 * those without knowing the edition. Where one interface is registered several times, resolving it
 * as IEnumerable yields all registrations in order, while a single resolve yields only the last
 * one.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Edition.Paid;
using melroNix.Kentico.MFA.Edition.Trial;
using melroNix.Kentico.MFA.Onboarding.Steps;
using melroNix.Kentico.MFA.Scheduler;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class EditionServiceRegistrar
    {
        public static void Register(IServiceCollection services, IPluginProfile profile)
        {
            // There is no default case, so an edition value other than Trial, Premium or
            // Enterprise adds no edition services. Anything that later requires
            // IOnboardingPipeline or the use case interfaces then fails to resolve.
            switch (profile.Edition)
            {
                case Domain.PluginEdition.Trial:
                    RegisterTrialEdition(services);
                    break;

                case Domain.PluginEdition.Premium:
                case Domain.PluginEdition.Enterprise:
                    RegisterPaidEdition(services);
                    break;
            }
        }

        private static void RegisterTrialEdition(IServiceCollection services)
        {
            // Trial onboarding has four steps, and they come back in this order when resolved as a
            // list; the paid set leaves out AdminRegistrationStep.
            services.AddSingleton<IOnboardingStep, DatabaseConnectionStep>();
            services.AddSingleton<IOnboardingStep, AdminRegistrationStep>();
            services.AddSingleton<IOnboardingStep, AdminLoginStep>();
            services.AddSingleton<IOnboardingStep, LicenseActivationStep>();
            services.AddSingleton<IOnboardingPipeline, TrialOnboardingPipeline>();

            services.AddSingleton<ITrialRegistrationApi, TrialRegistrationApiClient>();
            // Each use case is added under its concrete type and then forwarded to its interface,
            // so the concrete type and the interface give the same singleton instance instead of
            // two separate ones.
            services.AddSingleton<TrialAdminLoginUseCase>();
            services.AddSingleton<IAdminLoginUseCase>(sp => sp.GetRequiredService<TrialAdminLoginUseCase>());
            services.AddSingleton<TrialRegisterTrialAdminUseCase>();
            services.AddSingleton<IRegisterTrialAdminUseCase>(sp => sp.GetRequiredService<TrialRegisterTrialAdminUseCase>());
            services.AddSingleton<TrialLicenseActivationUseCase>();
            services.AddSingleton<IActivateLicenseUseCase>(sp => sp.GetRequiredService<TrialLicenseActivationUseCase>());
            services.AddSingleton<ITrialLicenseService, TrialLicenseService>();
            services.AddSingleton<IAccountSetupService, TrialAccountSetupService>();

            services.AddSingleton<TrialSubmitContactQueryUseCase>();
            services.AddSingleton<ISubmitContactQueryUseCase>(sp => sp.GetRequiredService<TrialSubmitContactQueryUseCase>());
        }

        private static void RegisterPaidEdition(IServiceCollection services)
        {
            services.AddSingleton<IOnboardingStep, DatabaseConnectionStep>();
            services.AddSingleton<IOnboardingStep, AdminLoginStep>();
            services.AddSingleton<IOnboardingStep, LicenseActivationStep>();
            services.AddSingleton<IOnboardingPipeline, PaidOnboardingPipeline>();

            services.AddSingleton<IPaidMelroNixApi, PaidMelroNixApiClient>();
            // TfaService sends its OTP codes through the trial API in every edition.
            services.AddSingleton<ITrialRegistrationApi, TrialRegistrationApiClient>();
            // Two login channels share one interface: a list resolve returns online then offline,
            // while a single IAdminLoginChannel resolve returns only the offline one.
            services.AddSingleton<IAdminLoginChannel, PaidOnlineLoginChannel>();
            services.AddSingleton<IAdminLoginChannel, PaidOfflineLoginChannel>();
            services.AddSingleton<ILicenseActivationChannel, PaidOnlineLicenseChannel>();
            services.AddSingleton<IPaidOfflineLicenseService, PaidOfflineLicenseService>();

            services.AddSingleton<PaidAdminLoginUseCase>();
            services.AddSingleton<IAdminLoginUseCase>(sp => sp.GetRequiredService<PaidAdminLoginUseCase>());
            services.AddSingleton<PaidLicenseActivationUseCase>();
            services.AddSingleton<IActivateLicenseUseCase>(sp => sp.GetRequiredService<PaidLicenseActivationUseCase>());
            services.AddSingleton<IPluginMaintenanceService, PaidPluginMaintenanceService>();
            services.AddSingleton<IPaidMaintenanceOrchestrator, PaidMaintenanceOrchestrator>();
            services.AddSingleton<IAccountSetupService, PaidAccountSetupService>();
            services.AddSingleton<IPluginJobScheduler, PluginJobScheduler>();

            services.AddSingleton<PaidSubmitContactQueryUseCase>();
            services.AddSingleton<ISubmitContactQueryUseCase>(sp => sp.GetRequiredService<PaidSubmitContactQueryUseCase>());
        }
    }
}
