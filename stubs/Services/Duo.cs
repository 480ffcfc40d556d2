// Stand-in for Duo's Auth API v2 as 001's DuoApiClient and DuoAuthService call it: /auth/v2/preauth and /auth/v2/auth
// (factor push or passcode). Each request must carry the HMAC-SHA512 signature of an integration in the data file
// (duo.integrations: integration key -> secret key). Users, their state (auth, enroll, deny), whether a push is
// approved and their passcodes come from duo.users; a user not listed must enroll.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Services.StubContext;

namespace Services;

public static class Duo
{
    public static void Map(WebApplication app, StubContext context)
    {
        app.MapPost("/auth/v2/preauth", async (HttpRequest request) =>
        {
            var (form, refusal) = await ReadSignedAsync(request, context);
            if (refusal != null)
            {
                return refusal;
            }

            var user = User(context, form["username"]);
            return Str(user, "status") switch
            {
                null => Ok(new { result = "enroll", status_msg = "Enroll an authentication device to proceed", enroll_portal_url = "https://" + request.Host + "/portal/enroll" }),
                "auth" => Ok(new { result = "auth", status_msg = "Account is active", devices = new[] { new { device = "DPSTANDIN0000000000", type = "phone", capabilities = new[] { "auto", "push", "sms" } } } }),
                "enroll" => Ok(new { result = "enroll", status_msg = "Enroll an authentication device to proceed", enroll_portal_url = "https://" + request.Host + "/portal/enroll" }),
                _ => Ok(new { result = "deny", status_msg = "Your account is disabled." })
            };
        });

        app.MapPost("/auth/v2/auth", async (HttpRequest request) =>
        {
            var (form, refusal) = await ReadSignedAsync(request, context);
            if (refusal != null)
            {
                return refusal;
            }

            var user = User(context, form["username"]);
            if (user == null)
            {
                return Json(400, new { stat = "FAIL", code = 40002, message = "Invalid request parameters", message_detail = "username" });
            }

            var active = Str(user, "status") == "auth";
            switch (form["factor"].ToString())
            {
                case "push":
                    return active && Str(user, "push") == "allow"
                        ? Ok(new { result = "allow", status = "allow", status_msg = "Success. Logging you in..." })
                        : Ok(new { result = "deny", status = "deny", status_msg = "Login request denied." });
                case "passcode":
                    var passcodes = user["passcodes"]?.AsArray().Select(p => p?.ToString()) ?? [];
                    return active && passcodes.Contains(form["passcode"].ToString())
                        ? Ok(new { result = "allow", status = "allow", status_msg = "Success. Logging you in..." })
                        : Ok(new { result = "deny", status = "deny", status_msg = "Incorrect passcode. Please try again." });
                default:
                    return Json(400, new { stat = "FAIL", code = 40002, message = "Invalid request parameters", message_detail = "factor" });
            }
        });
    }

    private static IResult Ok(object response) => Json(200, new { stat = "OK", response });

    private static JsonNode User(StubContext context, string username) => context.Data["duo"]?["users"]?[username ?? ""];

    /// <summary>
    /// The form, or the refusal when Authorization is not "Basic ikey:sig" with sig the lowercase hex HMAC-SHA512,
    /// under that integration's secret key, of date, method, host, path and the canonical parameters, one a line.
    /// </summary>
    private static async Task<(IFormCollection Form, IResult Refusal)> ReadSignedAsync(HttpRequest request, StubContext context)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var credentials = request.Headers.Authorization.ToString();
        string[] pair;
        try
        {
            pair = Encoding.ASCII.GetString(Convert.FromBase64String(credentials.Substring("Basic ".Length))).Split(':', 2);
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
        {
            pair = [];
        }

        var secret = pair.Length == 2 ? Str(context.Data["duo"]?["integrations"], pair[0]) : null;
        var canonical = string.Join("&", form
            .SelectMany(p => p.Value.Select(v => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(v ?? "")))
            .OrderBy(p => p, StringComparer.Ordinal));
        var signed = string.Join("\n", request.Headers["X-Duo-Date"].ToString(), request.Method.ToUpperInvariant(),
            request.Host.Value.ToLowerInvariant(), request.Path.Value, canonical);
        if (secret == null || pair[1] != Convert.ToHexStringLower(HMACSHA512.HashData(Encoding.ASCII.GetBytes(secret), Encoding.ASCII.GetBytes(signed))))
        {
            return (form, Json(401, new { stat = "FAIL", code = 40103, message = "Invalid signature in request credentials" }));
        }

        return (form, null);
    }
}
