using System.Web.UI;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Web
{
    /// <summary>
    /// Queues notifications in the resolved IUiNotificationQueue, each lasting 5000 ms (5 s). When
    /// no queue resolves, the message is dropped without error.
    /// </summary>
    public static class UiNotificationHelper
    {
        public static void Success(string message, string title = null)
        {
            Enqueue(UiNotificationType.Success, message, title);
        }

        public static void Error(string message, string title = null)
        {
            Enqueue(UiNotificationType.Error, message, title);
        }

        public static void Warning(string message, string title = null)
        {
            Enqueue(UiNotificationType.Warning, message, title);
        }

        public static void Danger(string message, string title = null)
        {
            Enqueue(UiNotificationType.Danger, message, title);
        }

        /// <summary>
        /// Drains the queue into the page as a script calling window.MoNotify.flush, once the
        /// page's async handlers have finished (PreRenderComplete). While a redirect is pending
        /// nothing is drained, so the messages show on the page redirected to.
        /// </summary>
        public static void FlushOnPreRenderComplete(Page page)
        {
            page.PreRenderComplete += (sender, e) =>
            {
                var queue = PluginServiceScope.Resolve<IUiNotificationQueue>();
                if (queue == null || MoRedirect.IsRedirectPending(System.Web.HttpContext.Current))
                {
                    return;
                }

                var script = UiNotificationScriptBuilder.BuildFlushScript(queue.Drain());
                if (!string.IsNullOrEmpty(script))
                {
                    page.ClientScript.RegisterStartupScript(typeof(UiNotificationHelper), "moNotifyFlush", script, true);
                }
            };
        }

        private static void Enqueue(UiNotificationType type, string message, string title)
        {
            PluginServiceScope.Resolve<IUiNotificationQueue>()?.Enqueue(type, message, title, 5000);
        }
    }
}
