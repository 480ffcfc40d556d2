/*
 * Turns queued UI notifications into JSON and into a startup script that hands them to
 * window.MoNotify.flush in the browser. Both builders return an empty string for a null or empty
 * list, so callers can skip registering a script.
 */
using System.Collections.Generic;
using System.Text;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain;

namespace melroNix.Kentico.ADIntegration.Web
{
    public static class UiNotificationScriptBuilder
    {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        public static string BuildPayloadJson(IReadOnlyList<UiNotification>? notifications)
        {
            if (notifications == null || notifications.Count == 0)
            {
                return string.Empty;
            }

            var payload = new List<object>();
            foreach (var item in notifications)
            {
                // Anonymous objects give the JSON its lower-case keys: type, message, title and
                // duration.
                payload.Add(new
                {
                    type = ToJsType(item.Type),
                    message = item.Message,
                    title = item.Title,
                    duration = item.DurationMs
                });
            }

            return Serializer.Serialize(payload);
        }

        public static string BuildFlushScript(IReadOnlyList<UiNotification>? notifications)
        {
            var json = BuildPayloadJson(notifications);
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // The script retries when MoNotify is not loaded yet: it polls every 50 ms and stops
            // once the call succeeds or after 41 polls, about two seconds, after which the items
            // are not shown.
            sb.Append("(function(){var items=").Append(json).Append(";");
            sb.Append("function flush(){if(window.MoNotify&&window.MoNotify.flush){MoNotify.flush(items);return true;}return false;}");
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
                default:
                    return "error";
            }
        }
    }
}
