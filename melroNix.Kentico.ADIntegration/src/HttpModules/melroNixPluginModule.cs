using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.HttpModules;

/// <summary>
/// HTTP modules run early in the ASP.NET pipeline.
/// Use this layer only for infrastructure/runtime behavior (startup, resolution, shutdown checks).
/// Use-case/business logic belongs in Application use cases, and admin operations in Service.
/// </summary>
public sealed class melroNixPluginModule : IHttpModule
{
    /// <summary>
    /// Guards the one-time build of the root provider, which every pooled HttpApplication instance
    /// shares.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static ServiceProvider _rootProvider;

    /// <summary>
    /// Initializes the melroNix plugin HTTP module and wires up request lifecycle handlers.
    /// Required by <see cref="IHttpModule"/> for proper plugin initialization.
    /// </summary>
    /// <param name="app">The HTTP application used to register lifecycle events.</param>
    public void Init(HttpApplication app)
    {
        // Init runs once per HttpApplication instance, so building the root provider has to
        // tolerate being asked for more than once.
        EnsureRootProvider();
        app.BeginRequest += (_, __) => BeginRequestScope();
        app.EndRequest += (_, __) => EndRequestScope();
        app.PostAcquireRequestState += OnPostAcquireRequestState;
    }

    public void Dispose()
    {
        if (PluginConstants.IsPaidEdition)
            PluginServiceScope.Resolve<ISettingsRepository>()?.Set("moService", "false");
    }

    /// <summary>
    /// The outer check skips the lock once the provider exists. The inner check stops a second
    /// build when two instances enter Init together. Defaults are seeded right after the build,
    /// and the provider is kept only once they are, so a failed seed is tried again.
    /// </summary>
    private static void EnsureRootProvider()
    {
        if (_rootProvider != null)
            return;

        lock (SyncRoot)
        {
            if (_rootProvider != null)
                return;

            var rootProvider = PluginServiceRegistrar.BuildRootProvider(PluginConstants.Instance);
            rootProvider.GetRequiredService<ISettingsSeedService>().SeedDefaultsIfMissing();
            _rootProvider = rootProvider;
        }
    }

    /// <summary>
    /// Each request gets its own DI scope. It is kept in HttpContext.Items under the key that
    /// EndRequestScope reads back to dispose it.
    /// </summary>
    private static void BeginRequestScope()
    {
        var scope = _rootProvider.CreateScope();
        HttpContext.Current.Items[PluginConstants.HttpContextScopeItemKey] = scope;
        PluginServiceScope.BeginRequestScope(scope.ServiceProvider);
        var baseUrl = PluginUtils.BuildBaseUrlFromHttpContext(HttpContext.Current);
        PluginUtils.SetRequestBaseUrl(baseUrl);
        PersistModuleAccessedUrl(baseUrl);
    }

    /// <summary>
    /// Stores only the first non-root base URL seen. Later requests never overwrite it.
    /// </summary>
    private static void PersistModuleAccessedUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl == "/")
            return;

        var settings = PluginServiceScope.Resolve<ISettingsRepository>();
        if (settings == null)
            return;

        if (!string.IsNullOrEmpty(settings.Get("moduleAccessedUrl")))
            return;

        settings.Set("moduleAccessedUrl", baseUrl);
    }

    private static void EndRequestScope()
    {
        // A missing context or scope is tolerated. The base URL and the scope in
        // PluginServiceScope are cleared either way.
        var scope = HttpContext.Current?.Items[PluginConstants.HttpContextScopeItemKey] as IDisposable;
        if (scope != null)
        {
            scope.Dispose();
            HttpContext.Current.Items.Remove(PluginConstants.HttpContextScopeItemKey);
        }

        PluginUtils.ClearRequestBaseUrl();
        PluginServiceScope.EndRequestScope();
    }

    /// <summary>
    /// Handles request lifecycle tasks after session state acquisition.
    /// This preserves AAP behavior for admin entry redirects and plugin scheduler bootstrapping.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event args.</param>
    private void OnPostAcquireRequestState(object sender, EventArgs e)
    {
        var context = HttpContext.Current;
        if (context == null)
            return;

        // This runs on every request in the paid edition while a connection is available. The task
        // is not awaited, so its failures only reach the log inside InitializeSchedulerAsync.
        if (PluginConstants.IsPaidEdition && PluginUtils.HasInternetConnection())
            _ = InitializeSchedulerAsync(_rootProvider.GetRequiredService<IPluginJobScheduler>());

        // The HttpRequest indexer reads the query string, form, cookies and server variables, so
        // "adaction" may arrive by any of them.
        var adAction = context.Request[PluginConstants.PluginAccessQueryParam];
        if (string.IsNullOrEmpty(adAction))
            return;

        if (string.Equals(adAction, PluginConstants.AdLoginValue, StringComparison.OrdinalIgnoreCase))
        {
            MoRedirect.To(context.Response, PluginContentPaths.AdLoginPage);
            return;
        }

        if (!string.Equals(adAction, PluginConstants.AdminConfigValue, StringComparison.OrdinalIgnoreCase))
            return;

        var sessionAdmin = PluginServiceScope.Resolve<ISessionAdminContext>();
        var settings = PluginServiceScope.Resolve<ISettingsRepository>();
        var profile = PluginServiceScope.Resolve<IPluginProfile>();
        var crypto = PluginServiceScope.Resolve<IConfigCryptoService>();
        var bootstrap = PluginServiceScope.Resolve<IBootstrapConfigStore>();

        // If any of these four services fails to resolve, the request continues without a
        // redirect.
        if (sessionAdmin == null || settings == null || profile == null || crypto == null)
            return;

        var redirectUrl = OnboardingGate.ResolveAdminEntryRedirect(sessionAdmin, settings, profile, crypto, bootstrap);
        MoRedirect.To(context.Response, redirectUrl);
    }

    /// <summary>
    /// The logger is resolved only when a failure happens. If none resolves, the failure goes
    /// unrecorded.
    /// </summary>
    private static async Task InitializeSchedulerAsync(IPluginJobScheduler scheduler)
    {
        if (scheduler == null)
            return;

        try
        {
            await scheduler.InitializeSchedulingAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var logger = PluginServiceScope.Resolve<IPluginLogger>();
            logger?.LogError("Plugin scheduler initialization failed.", ex);
        }
    }
}
