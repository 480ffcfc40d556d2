/*
 * Holds the root service provider and, for each HTTP request, a scoped provider kept in
 * HttpContext.Items. Current prefers the request's provider and falls back to Root when there is
 * no request or no scope was begun, so code outside a request still resolves from the root.
 */
using System;
using System.Web;
using Microsoft.Extensions.DependencyInjection;

namespace melroNix.Kentico.MFA.DependencyInjection
{
    public static class PluginServiceScope
    {
        private const string ScopeKey = "melroNix.Kentico.MFA.ServiceProvider";

        public static IServiceProvider Root { get; private set; }

        public static IServiceProvider Current => HttpContext.Current?.Items[ScopeKey] as IServiceProvider ?? Root;

        public static void ConfigureRoot(IServiceProvider root)
        {
            Root = root;
        }

        public static void BeginRequestScope(IServiceProvider scopedProvider)
        {
            var context = HttpContext.Current;
            if (context != null)
            {
                context.Items[ScopeKey] = scopedProvider;
            }
        }

        public static void EndRequestScope()
        {
            var context = HttpContext.Current;
            if (context != null)
            {
                context.Items.Remove(ScopeKey);
            }
        }

        public static T Resolve<T>() where T : class
        {
            // Returns null instead of throwing when no provider is set yet or T is not registered.
            return Current?.GetService<T>();
        }
    }
}
