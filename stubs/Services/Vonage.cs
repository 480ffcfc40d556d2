// Stand-in for Vonage Verify as 001's VonageSmsGateway calls it (host api.nexmo.com, mapped to 127.0.0.1 by the
// scripts): v1 /verify/json and /verify/check/json (form posts with an api_key/api_secret pair of vonage.apiKeys in the
// data file), v2 /v2/verify and /v2/verify/{request_id} (JSON with a bearer token of vonage.bearerTokens). A request
// sends a new code to the number (the outbox); a check accepts it once.
using static Services.StubContext;

namespace Services;

public static class Vonage
{
    public static void Map(WebApplication app, StubContext context)
    {
        app.MapPost("/verify/json", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (Str(context.Data["vonage"]?["apiKeys"], form["api_key"]) is not { } secret || secret != form["api_secret"])
            {
                return Json(200, new { status = "4", error_text = "Bad Credentials" });
            }

            if (string.IsNullOrWhiteSpace(form["number"]) || string.IsNullOrWhiteSpace(form["brand"]))
            {
                return Json(200, new { status = "2", error_text = "Your request is incomplete and missing the mandatory parameter number or brand" });
            }

            return Json(200, new { request_id = Start(context, form["number"], form["brand"]), status = "0" });
        });

        app.MapPost("/verify/check/json", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string requestId = form["request_id"];
            if (Str(context.Data["vonage"]?["apiKeys"], form["api_key"]) is not { } secret || secret != form["api_secret"])
            {
                return Json(200, new { status = "4", error_text = "Bad Credentials" });
            }

            return context.CheckCode("vonage|" + requestId, form["code"])
                ? Json(200, new { request_id = requestId, event_id = Guid.NewGuid().ToString("N"), status = "0", price = "0.10000000", currency = "EUR" })
                : Json(200, new { request_id = requestId, status = "16", error_text = "The code provided does not match the expected value" });
        });

        app.MapPost("/v2/verify", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var step = body["workflow"]?.AsArray().FirstOrDefault();
            if (!HasBearer(request, context))
            {
                return Json(401, new { title = "Unauthorized", detail = "You did not provide correct credentials." });
            }

            // Only the first workflow step is read, and it must be sms. Vonage's v2 API also
            // accepts other channels and falls back to later steps.
            if (Str(step, "channel") != "sms" || string.IsNullOrWhiteSpace(Str(step, "to")) || string.IsNullOrWhiteSpace(Str(body, "brand")))
            {
                return Json(422, new { title = "Invalid params", detail = "brand and an sms workflow step with to are required." });
            }

            var requestId = Start(context, Str(step, "to"), Str(body, "brand"));
            return Json(202, new { request_id = requestId, check_url = "https://" + request.Host + "/v2/verify/" + requestId });
        });

        app.MapPost("/v2/verify/{requestId}", async (HttpRequest request, string requestId) =>
        {
            var body = await ReadJsonAsync(request);
            if (!HasBearer(request, context))
            {
                return Json(401, new { title = "Unauthorized", detail = "You did not provide correct credentials." });
            }

            return context.CheckCode("vonage|" + requestId, Str(body, "code"))
                ? Json(200, new { request_id = requestId, status = "completed" })
                : Json(400, new { title = "Invalid Code", detail = "The code you provided does not match the expected value." });
        });
    }

    private static string Start(StubContext context, string number, string brand)
    {
        var requestId = Guid.NewGuid().ToString();
        var code = context.IssueCode("vonage|" + requestId, 4);
        context.Send("vonage-sms", number, null, brand + ": Your code is " + code);
        return requestId;
    }

    private static bool HasBearer(HttpRequest request, StubContext context)
    {
        var header = request.Headers.Authorization.ToString();
        // The header must match a listed token exactly. Vonage's v2 API takes signed JWTs and
        // checks them. Here any string in bearerTokens passes and never expires.
        return header.StartsWith("Bearer ")
               && context.Data["vonage"]?["bearerTokens"]?.AsArray().Any(t => t?.ToString() == header.Substring(7)) == true;
    }
}
