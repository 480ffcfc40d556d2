// Stand-in for Twilio Verify v2 as the Twilio package calls it for 001's TwilioSmsGateway (host verify.twilio.com,
// mapped to 127.0.0.1 by the scripts): Verifications sends a new code to the number (the outbox), VerificationCheck
// approves it once. Basic auth with an account of twilio.accounts (SID -> auth token) in the data file, on a Verify
// service of twilio.services (service SID -> account SID).
using System.Text;
using static Services.StubContext;

namespace Services;

public static class Twilio
{
    public static void Map(WebApplication app, StubContext context)
    {
        app.MapPost("/v2/Services/{service}/Verifications", async (HttpRequest request, string service) =>
        {
            var (account, refusal) = Authenticate(request, context, service);
            if (refusal != null)
            {
                return refusal;
            }

            var form = await request.ReadFormAsync();
            string to = form["To"], channel = form["Channel"];
            // Only the sms channel is taken here and any other gets error 60200, unlike Twilio
            // Verify, which also accepts other channels such as call and email.
            if (string.IsNullOrWhiteSpace(to) || channel != "sms")
            {
                return Error(400, 60200, "Invalid parameter");
            }

            var code = context.IssueCode(service + "|" + to);
            context.Send("twilio-sms", to, null, "Your verification code is: " + code);
            return Json(201, Resource(service, account, to, "pending"));
        });

        app.MapPost("/v2/Services/{service}/VerificationCheck", async (HttpRequest request, string service) =>
        {
            var (account, refusal) = Authenticate(request, context, service);
            if (refusal != null)
            {
                return refusal;
            }

            var form = await request.ReadFormAsync();
            string to = form["To"];
            return Json(200, Resource(service, account, to, context.CheckCode(service + "|" + to, form["Code"]) ? "approved" : "pending"));
        });
    }

    /// <summary>
    /// Each call mints a fresh sid, so a check's answer names a sid other than that of the
    /// verification it checked, unlike Twilio, where both carry the same verification sid.
    /// </summary>
    private static object Resource(string service, string account, string to, string status) => new
    {
        sid = "VE" + Guid.NewGuid().ToString("N"),
        service_sid = service,
        account_sid = account,
        to,
        channel = "sms",
        status,
        valid = status == "approved",
        date_created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        date_updated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
    };

    private static (string Account, IResult Refusal) Authenticate(HttpRequest request, StubContext context, string service)
    {
        var header = request.Headers.Authorization.ToString();
        var pair = header.StartsWith("Basic ")
            ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2)
            : [];
        if (pair.Length != 2 || Str(context.Data["twilio"]?["accounts"], pair[0]) != pair[1])
        {
            return (null, Error(401, 20003, "Authenticate"));
        }

        return Str(context.Data["twilio"]?["services"], service) == pair[0]
            ? (pair[0], null)
            : (null, Error(404, 20404, "The requested resource /Services/" + service + " was not found"));
    }

    private static IResult Error(int status, int code, string message) =>
        Json(status, new { code, message, more_info = "https://www.twilio.com/docs/errors/" + code, status });
}
