/*
 * Registers the services that differ between plugin editions, choosing the trial set or the paid
 * set from the profile's edition. Both sets supply the same core interfaces with edition-specific
 * implementations: onboarding steps and pipeline, admin login, licence activation, account setup,
 * job scheduler and contact query. Each set also adds services that only it uses. Every
 * registration is a singleton. Use cases are registered once as their concrete type and then
 * exposed through their interface by a factory, so both lookups resolve to the same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain;
using melroNix.Kentico.ADIntegration.Edition.Paid;
using melroNix.Kentico.ADIntegration.Edition.Trial;
using melroNix.Kentico.ADIntegration.Onboarding.Steps;
using melroNix.Kentico.ADIntegration.Scheduler;

namespace melroNix.Kentico.ADIntegration.DependencyInjection
{
    public static class EditionServiceRegistrar
    {
        public static void Register(IServiceCollection services, IPluginProfile profile)
        {
            // There is no default branch, so an edition other than these three registers none of
            // these services and resolving them finds nothing.
            switch (profile.Edition)
            {
                case PluginEdition.Trial:
                    RegisterTrialEdition(services);
                    break;
                case PluginEdition.Premium:
                case PluginEdition.Enterprise:
                    RegisterPaidEdition(services);
                    break;
            }
        }

        private static void RegisterTrialEdition(IServiceCollection services)
        {
            // Steps registered under one interface are enumerated in registration order, so this
            // order is the order in which they are returned as a collection.
            services.AddSingleton<IOnboardingStep, DatabaseConnectionStep>();
            // Only the trial set includes an admin registration step.
            services.AddSingleton<IOnboardingStep, AdminRegistrationStep>();
            services.AddSingleton<IOnboardingStep, AdminLoginStep>();
            services.AddSingleton<IOnboardingStep, LicenseActivationStep>();
            services.AddSingleton<IOnboardingPipeline, TrialOnboardingPipeline>();
            services.AddSingleton<ITrialRegistrationApi, TrialRegistrationApiClient>();
            services.AddSingleton<TrialAdminLoginUseCase>();
            // The factory forwards to the concrete registration above; registering the interface
            // directly against the concrete type would create a second, separate instance.
            services.AddSingleton<IAdminLoginUseCase>(sp =>
                sp.GetRequiredService<TrialAdminLoginUseCase>());
            services.AddSingleton<TrialRegisterTrialAdminUseCase>();
            services.AddSingleton<IRegisterTrialAdminUseCase>(sp =>
                sp.GetRequiredService<TrialRegisterTrialAdminUseCase>());
            services.AddSingleton<TrialLicenseActivationUseCase>();
            services.AddSingleton<IActivateLicenseUseCase>(sp =>
                sp.GetRequiredService<TrialLicenseActivationUseCase>());
            services.AddSingleton<ITrialLicenseService, TrialLicenseService>();
            services.AddSingleton<IAccountSetupService, TrialAccountSetupService>();
            services.AddSingleton<IPluginJobScheduler, NullPluginJobScheduler>();
            services.AddSingleton<TrialSubmitContactQueryUseCase>();
            services.AddSingleton<ISubmitContactQueryUseCase>(sp =>
                sp.GetRequiredService<TrialSubmitContactQueryUseCase>());
        }

        private static void RegisterPaidEdition(IServiceCollection services)
        {
            // The paid steps are the trial steps without admin registration, kept in the same
            // relative order.
            services.AddSingleton<IOnboardingStep, DatabaseConnectionStep>();
            services.AddSingleton<IOnboardingStep, AdminLoginStep>();
            services.AddSingleton<IOnboardingStep, LicenseActivationStep>();
            services.AddSingleton<IOnboardingPipeline, PaidOnboardingPipeline>();

            services.AddSingleton<IPaidMelroNixApi, PaidMelroNixApiClient>();
            // Both login channels share one interface: enumerating IAdminLoginChannel yields
            // online then offline, while resolving a single IAdminLoginChannel returns the last
            // registration, the offline one.
            services.AddSingleton<IAdminLoginChannel, PaidOnlineLoginChannel>();
            services.AddSingleton<IAdminLoginChannel, PaidOfflineLoginChannel>();
            // Only an online channel is registered for licence activation; offline licence
            // handling is a separate service.
            services.AddSingleton<ILicenseActivationChannel, PaidOnlineLicenseChannel>();
            services.AddSingleton<IPaidOfflineLicenseService, PaidOfflineLicenseService>();
            services.AddSingleton<PaidAdminLoginUseCase>();
            services.AddSingleton<IAdminLoginUseCase>(sp =>
                sp.GetRequiredService<PaidAdminLoginUseCase>());
            services.AddSingleton<PaidLicenseActivationUseCase>();
            services.AddSingleton<IActivateLicenseUseCase>(sp =>
                sp.GetRequiredService<PaidLicenseActivationUseCase>());
            services.AddSingleton<IPluginMaintenanceService, PaidPluginMaintenanceService>();
            services.AddSingleton<IPaidMaintenanceOrchestrator, PaidMaintenanceOrchestrator>();
            services.AddSingleton<IAccountSetupService, PaidAccountSetupService>();
            services.AddSingleton<IPluginJobScheduler, PluginJobScheduler>();
            services.AddSingleton<PaidSubmitContactQueryUseCase>();
            services.AddSingleton<ISubmitContactQueryUseCase>(sp =>
                sp.GetRequiredService<PaidSubmitContactQueryUseCase>());
        }
    }
}
