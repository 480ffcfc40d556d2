/*
 * Base class for the plugin's Web Forms pages: resolves services from the plugin scope, queues UI
 * notifications, and runs each page's access guard both before postback events and at load. Once a
 * guard has started a redirect through MoRedirect, the base stops postback handling and skips
 * rendering, so a blocked page writes no markup.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;
namespace melroNix.Kentico.MFA.Web
{
    public abstract class MoPageBase : Page
    {
        protected T GetService<T>() where T : class
        {
            return PluginServiceScope.Resolve<T>();
        }

        protected void NotifySuccess(string message, string title = null)
        {
            UiNotificationHelper.Success(message, title);
        }

        protected void NotifyError(string message, string title = null)
        {
            UiNotificationHelper.Error(message, title);
        }

        protected void NotifyWarning(string message, string title = null)
        {
            UiNotificationHelper.Warning(message, title);
        }

        protected void NotifyDanger(string message, string title = null)
        {
            UiNotificationHelper.Danger(message, title);
        }

        /// <summary>
        /// Computes the onboarding tier and redirects: no active license goes to activation, full
        /// onboarding to the home page, and anonymous visitors to database setup, login or
        /// registration.
        /// </summary>
        protected void RedirectToNextOnboardingStep()
        {
            var session = GetService<ISessionAdminContext>();
            var settings = GetService<ISettingsRepository>();
            var profile = GetService<IPluginProfile>();
            var crypto = GetService<IConfigCryptoService>();
            var bootstrap = GetService<IBootstrapConfigStore>();
            var tier = OnboardingGate.GetTier(session, settings, profile, crypto);
            var redirect = OnboardingGate.ResolvePostAuthRedirect(tier, profile, bootstrap, settings);
            MoRedirect.To(Response, redirect);
        }

        /// <summary>
        /// Override point for the page's guard; on a postback it runs once in DeterminePostBackMode
        /// and again in OnLoad, so a guard must tolerate a second call, e.g. by returning when a
        /// redirect is already pending.
        /// </summary>
        protected virtual void EnsurePageAccess()
        {
        }

        protected virtual void OnPostBackAccessBlocked()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            if (Session != null)
            {
                // Binding view state to the session ID makes view state posted under another
                // session fail validation; it has to be set in OnInit, before view state is
                // loaded.
                ViewStateUserKey = Session.SessionID;
            }

            base.OnInit(e);
        }

        protected override NameValueCollection DeterminePostBackMode()
        {
            // Checking here, before the page lifecycle, keeps postback event handlers from running
            // once the guard has redirected: a blocked postback goes on as a plain request.
            var postBackData = base.DeterminePostBackMode();
            if (postBackData != null)
            {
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
            EnsurePageAccess();
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            // Rendering is skipped entirely while a redirect is flagged, on top of the
            // SuppressContent set by MoRedirect.To.
            if (MoRedirect.IsRedirectPending(Context))
            {
                return;
            }

            base.Render(writer);
        }
    }
}
