using System.Collections.Generic;
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Web
{
    /// <summary>
    /// Keeps queued notifications in the HTTP session, so a message queued before a redirect is
    /// shown by the page redirected to. Without a session, messages are dropped.
    /// </summary>
    public sealed class SessionUiNotificationQueue : IUiNotificationQueue
    {
        private const string SessionKey = "melroNix.Kentico.ADIntegration.UiNotifications";

        public void Enqueue(UiNotificationType type, string message, string title, int durationMs)
        {
            var session = HttpContext.Current?.Session;
            if (session == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (!(session[SessionKey] is List<UiNotification> queue))
            {
                queue = new List<UiNotification>();
                session[SessionKey] = queue;
            }

            queue.Add(new UiNotification { Type = type, Message = message, Title = title, DurationMs = durationMs });
        }

        public IReadOnlyList<UiNotification> Drain()
        {
            var session = HttpContext.Current?.Session;
            var queue = session?[SessionKey] as List<UiNotification>;
            session?.Remove(SessionKey);
            return queue ?? new List<UiNotification>();
        }
    }
}
