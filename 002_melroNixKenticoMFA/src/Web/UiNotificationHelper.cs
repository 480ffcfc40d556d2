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

        private static void Enqueue(UiNotificationType type, string message, string title)
        {
            var queue = PluginServiceScope.Resolve<IUiNotificationQueue>();
            queue?.Enqueue(type, message, title, 5000);
        }
    }
}
