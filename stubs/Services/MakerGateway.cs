// Stand-in for the maker's hosted OTP gateway that 001's MelroNixEmailOtpGateway and MelroNixSmsGateway call:
// challenge sends a new code by e-mail or SMS (to the outbox) and answers its txId; validate checks it once.
// Both need the Customer-Key, Timestamp and Authorization headers of a customer in the data file (maker.customers).
using System.Text.Json.Nodes;
using static Services.StubContext;

namespace Services;

public static class MakerGateway
{
    public static void Map(WebApplication app, StubContext context)
    {
        app.MapPost("/moas/api/auth/challenge", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var refusal = CheckSignature(request, context);
            if (refusal != null)
            {
                return refusal;
            }

            var authType = Str(body, "authType");
            var to = authType == "SMS" ? Str(body, "phone") : authType == "EMAIL" ? Str(body, "email") : null;
            if (string.IsNullOrWhiteSpace(to) || Str(body, "customerKey") != request.Headers["Customer-Key"])
            {
                return Json(400, new { status = "FAILED", message = "customerKey, authType and its email or phone are required." });
            }

            var txId = Guid.NewGuid().ToString();
            var code = context.IssueCode(txId);
            context.Send(authType == "SMS" ? "maker-sms" : "maker-email", to, "Your one-time passcode", "Your code is " + code + ".");
            return Json(200, new { status = "SUCCESS", txId, message = "A one-time passcode was sent to " + to + "." });
        });

        app.MapPost("/moas/api/auth/validate", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            return CheckSignature(request, context)
                ?? (context.CheckCode(Str(body, "txId"), Str(body, "token"))
                    ? Json(200, new { status = "SUCCESS", message = "Successfully validated." })
                    : Json(200, new { status = "FAILED", message = "Invalid or expired passcode." }));
        });
    }

    /// <summary>
    /// Null when Authorization is the lowercase hex SHA-512 of customer key, Timestamp and the customer's API key,
    /// and Timestamp (Unix seconds or milliseconds) is within five minutes; else the refusal to answer.
    /// </summary>
    public static IResult CheckSignature(HttpRequest request, StubContext context)
    {
        var customerKey = request.Headers["Customer-Key"].ToString();
        var timestamp = request.Headers["Timestamp"].ToString();
        var apiKey = Str(context.Data["maker"]?["customers"], customerKey);
        if (apiKey == null || !long.TryParse(timestamp, out var time))
        {
            return Json(401, new { status = "FAILED", message = "Unknown customer or missing timestamp." });
        }

        var sent = timestamp.Length >= 13 ? DateTimeOffset.FromUnixTimeMilliseconds(time) : DateTimeOffset.FromUnixTimeSeconds(time);
        if (Math.Abs((DateTimeOffset.UtcNow - sent).TotalMinutes) > 5
            || request.Headers.Authorization.ToString() != Sha512Hex(customerKey + timestamp + apiKey))
        {
            return Json(401, new { status = "FAILED", message = "Invalid signature or stale timestamp." });
        }

        return null;
    }
}
