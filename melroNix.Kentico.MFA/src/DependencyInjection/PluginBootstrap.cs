/*
 * Builds the plugin's root service provider at most once, then hooks the Kentico login and seeds
 * default settings. Double-checked locking on SyncRoot keeps concurrent first callers from
 * building two providers. Root is set inside BuildRootProvider, so later calls return at the first
 * check.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Infrastructure.Kentico;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class PluginBootstrap
    {
        private static readonly object SyncRoot = new object();

        public static void EnsureRootProvider()
        {
            if (PluginServiceScope.Root != null)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (PluginServiceScope.Root != null)
                {
                    return;
                }

                var root = PluginServiceRegistrar.BuildRootProvider(PluginConstants.Instance);
                KenticoLoginHook.Register();
                root.GetRequiredService<ISettingsSeedService>().SeedDefaultsIfMissing();
            }
        }
    }
}
