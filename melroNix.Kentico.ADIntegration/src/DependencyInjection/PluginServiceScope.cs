/*
 * Holds the root service provider plus a per-request provider stored in the current HTTP context's
 * Items, so code not created by the container can still resolve services. Current prefers the
 * request provider and falls back to the root, including when there is no HTTP context.
 */
using System;
using System.Web;
using Microsoft.Extensions.DependencyInjection;

namespace melroNix.Kentico.ADIntegration.DependencyInjection
{
    public static class PluginServiceScope
    {
        private const string ScopeKey = "melroNix.Kentico.ADIntegration.ServiceProvider";

        public static IServiceProvider Root { get; private set; }

        public static IServiceProvider Current
        {
            get
            {
                var context = HttpContext.Current;
                // Returns null when no request scope is set and ConfigureRoot has not been called.
                return context?.Items[ScopeKey] as IServiceProvider ?? Root;
            }
        }

        public static void ConfigureRoot(IServiceProvider root)
        {
            Root = root;
        }

        public static void BeginRequestScope(IServiceProvider scopedProvider)
        {
            var context = HttpContext.Current;
            // With no HTTP context the provider is dropped and Current keeps returning the root.
            if (context != null)
                context.Items[ScopeKey] = scopedProvider;
        }

        public static void EndRequestScope()
        {
            var context = HttpContext.Current;
            // Only the Items entry is removed; disposing the scoped provider is left to whoever
            // created it.
            if (context != null)
                context.Items.Remove(ScopeKey);
        }

        public static T Resolve<T>() where T : class
        {
            // GetService returns null for an unregistered type instead of throwing.
            return Current?.GetService<T>();
        }
    }
}
