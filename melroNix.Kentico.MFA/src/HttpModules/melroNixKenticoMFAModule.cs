/*
 * Hooks the plugin into the ASP.NET request pipeline. BeginRequest creates a dependency injection
 * scope for each request, stores it in the HttpContext items and registers it as the current
 * scope. EndRequest disposes it, so services resolved in between share that request's lifetime.
 * Once session state is acquired, the module may start the scheduler in the paid edition, ensures
 * the plugin database is initialized and records the first base URL the site was reached on. It
 * then tries the MFA-verified handler, the invoke-MFA handler and the admin configuration redirect
 * in that order, stopping at the first that takes the request.
 */
using Microsoft.Extensions.DependencyInjection;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Kentico.MFA.Web;
using System;
using System.Threading.Tasks;
using System.Web;

namespace melroNix.Kentico.MFA.HttpModules;

public sealed class melroNixKenticoMFAModule : IHttpModule
{
    /// <summary>
    /// Guards the check-then-write in PersistModuleAccessedUrl, so concurrent requests in this
    /// process store at most one URL.
    /// </summary>
    private static readonly object ModuleAccessedUrlLock = new object();

    public void Init(HttpApplication app)
    {
        // The root provider must exist before any request calls Root.CreateScope.
        EnsureRootProvider();
        app.BeginRequest += (_, __) => BeginRequestScope();
        app.EndRequest += (_, __) => EndRequestScope();
        // This handler is attached at the stage after session state is acquired, so session-backed
        // services are usable in OnPostAcquireRequestState.
        app.PostAcquireRequestState += OnPostAcquireRequestState;
    }

    public void Dispose()
    {
        // When the module is disposed in the paid edition, the "moService" setting is written back
        // as "false". If the settings repository resolves to null, nothing is written.
        if (PluginConstants.IsPaidEdition)
        {
            PluginServiceScope.Resolve<ISettingsRepository>()?.Set("moService", "false");
        }
    }

    private static void EnsureRootProvider() => PluginBootstrap.EnsureRootProvider();

    private static void BeginRequestScope()
    {
        var scope = PluginServiceScope.Root.CreateScope();
        // The scope is kept in the request items so that EndRequestScope can find and dispose the
        // same instance.
        HttpContext.Current.Items[PluginConstants.HttpContextScopeItemKey] = scope;
        PluginServiceScope.BeginRequestScope(scope.ServiceProvider);
        // The base URL is computed for each request from the incoming context and is cleared again
        // in EndRequestScope.
        PluginUtils.SetRequestBaseUrl(PluginUtils.BuildBaseUrlFromHttpContext(HttpContext.Current));
    }

    private static void PersistModuleAccessedUrl(string baseUrl)
    {
        // Empty or root-only URLs are never stored, which leaves the setting free for a real base
        // URL.
        if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl == "/")
        {
            return;
        }

        lock (ModuleAccessedUrlLock)
        {
            var settings = PluginServiceScope.Resolve<ISettingsRepository>();
            // Only the first non-empty URL is kept; once the setting has a value, later requests
            // leave it unchanged.
            if (settings == null || !string.IsNullOrEmpty(settings.Get("moduleAccessedUrl")))
            {
                return;
            }

            settings.Set("moduleAccessedUrl", baseUrl);
        }
    }

    private static void EndRequestScope()
    {
        // The pattern match also covers a missing context or item, so EndRequest does nothing
        // harmful when no scope was stored.
        if (HttpContext.Current?.Items[PluginConstants.HttpContextScopeItemKey] is IServiceScope scope)
        {
            scope.Dispose();
            HttpContext.Current.Items.Remove(PluginConstants.HttpContextScopeItemKey);
        }

        // Request-level state is cleared even when no scope was found.
        PluginUtils.ClearRequestBaseUrl();
        PluginServiceScope.EndRequestScope();
    }

    private void OnPostAcquireRequestState(object sender, EventArgs e)
    {
        var context = HttpContext.Current;
        if (context == null)
        {
            return;
        }

        // This runs on every paid-edition request that has a connection. The task is not awaited,
        // so the request continues while InitializeSchedulerAsync logs any failure itself.
        if (PluginConstants.IsPaidEdition && PluginUtils.HasInternetConnection())
        {
            var scheduler = PluginServiceScope.Root.GetRequiredService<IPluginJobScheduler>();
            _ = InitializeSchedulerAsync(scheduler);
        }

        // Database initialization runs before any handler below; a null resolve skips it.
        PluginServiceScope.Resolve<IPluginDatabaseInitializer>()?.EnsureInitialized();
        PersistModuleAccessedUrl(PluginUtils.GetBaseUrl());

        // MFA completion is checked before MFA invocation, and both before the admin redirect. A
        // handler that returns true has already written its redirect, so processing stops there.
        if (TryHandleMfaVerified(context))
        {
            return;
        }

        if (TryHandleInvokeMfa(context))
        {
            return;
        }

        var action = context.Request[PluginConstants.PluginAccessQueryParam];
        // Only the exact admin configuration value triggers the onboarding redirect; any other
        // value lets the request pass through.
        if (string.IsNullOrEmpty(action) || action != PluginConstants.AdminConfigValue)
        {
            return;
        }

        var sessionContext = PluginServiceScope.Resolve<ISessionAdminContext>();
        var settings = PluginServiceScope.Resolve<ISettingsRepository>();
        var profile = PluginServiceScope.Resolve<IPluginProfile>();
        var crypto = PluginServiceScope.Resolve<IConfigCryptoService>();
        var bootstrap = PluginServiceScope.Resolve<IBootstrapConfigStore>();
        // If a required service is missing, the request is left untouched rather than failed.
        if (sessionContext == null || settings == null || profile == null || crypto == null)
        {
            return;
        }

        var redirect = OnboardingGate.ResolveAdminEntryRedirect(sessionContext, settings, profile, crypto, bootstrap);
        MoRedirect.To(context.Response, redirect);
    }

    private static bool TryHandleMfaVerified(HttpContext context)
    {
        if (!string.Equals(context.Request[PluginConstants.MfaVerifiedQueryParam], "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var loginFlow = PluginServiceScope.Resolve<IKenticoLoginFlowService>();
            if (loginFlow == null)
            {
                return false;
            }

            // Returns whatever the login flow reports; false lets the request continue to the next
            // handler.
            return loginFlow.TryCompleteKenticoLogin(context);
        }
        catch (System.Threading.ThreadAbortException)
        {
            // ASP.NET ends a response early by throwing ThreadAbortException, so it is rethrown
            // here instead of being logged and turned into an error redirect.
            throw;
        }
        catch (Exception ex)
        {
            PluginServiceScope.Resolve<IPluginLogger>()?.LogError("mfaverified handler failed.", ex);
            // Any other failure becomes a redirect to the unknown-error page, and returning true
            // stops further handling.
            MoRedirect.To(context.Response, TfaErrorRedirectBuilder.Build(PluginConstants.MoErrorUnknown, null));
            return true;
        }
    }

    private static bool TryHandleInvokeMfa(HttpContext context)
    {
        if (!string.Equals(context.Request[PluginConstants.InvokeMfaQueryParam], "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var evaluator = PluginServiceScope.Resolve<ITfaInvocationEvaluator>();
            if (evaluator == null)
            {
                return false;
            }

            var invokeResult = evaluator.Evaluate(context);
            // Sign-out happens before the switch and does not depend on which action follows, even
            // when that action is NoAction.
            if (invokeResult.RequiresSignOut)
            {
                PluginServiceScope.Resolve<IPlatformAuthService>()?.SignOut(context);
            }

            switch (invokeResult.Action)
            {
                case Application.Dto.TfaInvocationAction.NoAction:
                    return false;
                case Application.Dto.TfaInvocationAction.RedirectConfigure:
                    MoRedirect.To(context.Response, PluginContentPaths.ConfigureTfaPage);
                    return true;
                case Application.Dto.TfaInvocationAction.RedirectValidate:
                    MoRedirect.To(context.Response, PluginContentPaths.TfaValidationPage);
                    return true;
                case Application.Dto.TfaInvocationAction.RedirectError:
                    MoRedirect.To(context.Response, TfaErrorRedirectBuilder.Build(invokeResult.ErrorCode, null));
                    return true;
                case Application.Dto.TfaInvocationAction.RedirectCleanUrl:
                    // Redirects to the same URL without the invoke parameter, so the handler does
                    // not match again on the next request.
                    MoRedirect.To(context.Response, BuildCleanInvokeUrl(context));
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception ex)
        {
            PluginServiceScope.Resolve<IPluginLogger>()?.LogError("invokeMFA handler failed.", ex);
            // After a failure, the user is signed out only when MFA is enabled for the default
            // site in general or for its admins.
            if (ShouldSignOutOnInvokeFailure(context))
            {
                PluginServiceScope.Resolve<IPlatformAuthService>()?.SignOut(context);
            }

            MoRedirect.To(context.Response, TfaErrorRedirectBuilder.Build(PluginConstants.MoErrorUnknown, null));
            return true;
        }
    }

    private static bool ShouldSignOutOnInvokeFailure(HttpContext context)
    {
        var tfaService = PluginServiceScope.Resolve<ITfaService>();
        if (tfaService == null)
        {
            return false;
        }

        const int siteId = PluginConstants.DefaultSiteId;
        return tfaService.IsTfaEnabled(siteId) || tfaService.IsTfaEnabledForAdmins(siteId);
    }

    private static string BuildCleanInvokeUrl(HttpContext context)
    {
        // For a URL whose query holds the invoke parameter and x=1, the result keeps only x=1;
        // with no other parameters the bare path is returned. A missing Url falls back to "/".
        var path = context.Request.Url?.GetLeftPart(UriPartial.Path) ?? "/";
        var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? string.Empty);
        query.Remove(PluginConstants.InvokeMfaQueryParam);
        var qs = query.ToString();
        return string.IsNullOrEmpty(qs) ? path : path + "?" + qs;
    }

    private static async Task InitializeSchedulerAsync(IPluginJobScheduler scheduler)
    {
        // A null scheduler is ignored. Exceptions are caught and logged here because no caller
        // awaits this task.
        if (scheduler == null)
        {
            return;
        }
        try
        {
            await scheduler.InitializeSchedulingAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            PluginServiceScope.Resolve<IPluginLogger>()?.LogError("Plugin scheduler initialization failed.", ex);
        }
    }
}
