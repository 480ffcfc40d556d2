/*
 * Base class for the plugin's Web Forms pages that wires service lookup, notifications and access
 * checks into the page life cycle. Subclasses put their check in EnsurePageAccess, which runs on
 * load and, for postbacks, before postback data is processed. Once a check has issued a redirect
 * through MoRedirect, postback handling is cancelled and nothing is rendered.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.DependencyInjection;

namespace melroNix.Kentico.ADIntegration.Web
{
    public abstract class MoPageBase : Page
    {
        protected T? GetService<T>() where T : class
        {
            return PluginServiceScope.Resolve<T>();
        }

        protected void NotifySuccess(string message, string? title = null) =>
            UiNotificationHelper.Success(message, title);

        protected void NotifyError(string message, string? title = null) =>
            UiNotificationHelper.Error(message, title);

        protected void NotifyWarning(string message, string? title = null) =>
            UiNotificationHelper.Warning(message, title);

        protected void NotifyDanger(string message, string? title = null) =>
            UiNotificationHelper.Danger(message, title);

        protected void RedirectToNextOnboardingStep()
        {
            var session = GetService<ISessionAdminContext>();
            var settings = GetService<ISettingsRepository>();
            var profile = GetService<IPluginProfile>();
            var crypto = GetService<IConfigCryptoService>();
            var bootstrap = GetService<IBootstrapConfigStore>();

            var tier = OnboardingGate.GetTier(session, settings, profile, crypto);
            var target = OnboardingGate.ResolvePostAuthRedirect(tier, profile, bootstrap, settings);
            MoRedirect.To(Response, target);
        }

        protected virtual void EnsurePageAccess()
        {
        }

        protected virtual void OnPostBackAccessBlocked()
        {
        }

        protected override NameValueCollection DeterminePostBackMode()
        {
            var postBackData = base.DeterminePostBackMode();
            if (postBackData != null)
            {
                // Runs before control events fire, so a page the user may no longer reach cannot
                // process the posted data. Returning null makes ASP.NET treat the request as a
                // first load, so no postback event handlers run.
                EnsurePageAccess();
                if (MoRedirect.IsRedirectPending(Context))
                {
                    OnPostBackAccessBlocked();
                    return null;
                }
            }

            return postBackData;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // On postbacks this is the second call; the OnboardingGate guards return early once a
            // redirect is pending, so they do not redirect again.
            EnsurePageAccess();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (MoRedirect.IsRedirectPending(Context))
            {
                return;
            }

            base.Render(writer);
        }
    }
}
