/*
 * Turns queued UI notifications into a JSON array and wraps it in a self-running script that hands
 * the array to window.MoNotify.flush, retrying until that function is available.
 */
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Web
{
    public static class UiNotificationScriptBuilder
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string BuildPayloadJson(IReadOnlyList<UiNotification> notifications)
        {
            // Null or empty input yields an empty string, which BuildFlushScript passes on, so no
            // script is emitted.
            if (notifications == null || notifications.Count == 0)
            {
                return string.Empty;
            }

            var payload = new List<object>();
            foreach (var n in notifications)
            {
                // Each item serializes as an object with type, message, title and duration in
                // milliseconds; a null title or message comes out as JSON null.
                payload.Add(new
                {
                    type = ToJsType(n.Type),
                    message = n.Message,
                    title = n.Title,
                    duration = n.DurationMs
                });
            }

            return Serializer.Serialize(payload);
        }

        public static string BuildFlushScript(IReadOnlyList<UiNotification> notifications)
        {
            var json = BuildPayloadJson(notifications);
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("(function(){var items=").Append(json).Append(";");
            sb.Append("function flush(){if(window.MoNotify&&window.MoNotify.flush){MoNotify.flush(items);return true;}return false;}");
            // If MoNotify is not loaded yet, the script retries every 50 ms; tries is incremented
            // before the check, so it gives up after the 41st tick, about 2 seconds, and the items
            // are then not shown.
            sb.Append("if(!flush()){var tries=0;var timer=setInterval(function(){tries++;if(flush()||tries>40){clearInterval(timer);}},50);}");
            sb.Append("})();");
            return sb.ToString();
        }

        private static string ToJsType(UiNotificationType type)
        {
            switch (type)
            {
                case UiNotificationType.Success:
                    return "success";
                case UiNotificationType.Warning:
                    return "warning";
                case UiNotificationType.Danger:
                    return "danger";
                // Error and any unlisted type both map to "error".
                default:
                    return "error";
            }
        }
    }
}
