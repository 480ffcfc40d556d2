// Stand-in for the maker's trial and licence API that the plug-ins call (002 and 003's TrialRegistrationApiClient,
// 002's PaidMelroNixApiClient):
// - trial sign-up (registeredcustomerdata/data) records the customer (the records file; reloaded at start): a new
//   e-mail is registered, the same e-mail with the same password succeeds again, another password is refused. It
//   grants no licence: it never answers an expiry.
// - support query (registeredcustomerdata/query) and contact-us are recorded; trial OTP (auth/sendotp, validateotp)
//   sends a code to the outbox, valid once. The trial calls need an X-API-KEY of maker.trialApiKeys in the data file.
// - paid API: customer key, customer licence and the licence-code calls belong to the licence server, which always
//   refuses; plugin metadata answers maker.pluginVersion; notify sends its e-mail to the outbox (signed calls).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static Services.StubContext;

namespace Services;

public static class MakerApi
{
    private const string Trial = "/registercustomer/api";

    public static void Map(WebApplication app, StubContext context)
    {
        var customers = LoadCustomers(context.RecordsPath);

        app.MapPost(Trial + "/registeredcustomerdata/data", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var email = Str(body, "CustomerEmail")?.Trim().ToLowerInvariant();
            var password = Str(body, "Password");
            if (!HasApiKey(request, context))
            {
                return Json(401, new { status = "Unauthorized" });
            }

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return Json(400, new { status = "CustomerEmail and Password are required." });
            }

            var hash = Sha512Hex(email + "\n" + password);
            if (customers.TryGetValue(email, out var known))
            {
                return Json(200, new { status = known == hash ? "Success" : "PasswordNotMatched" });
            }

            customers[email] = hash;
            body.Remove("Password");
            body["email"] = email;
            body["passwordHash"] = hash;
            context.Record("registration", body);
            return Json(200, new { status = "Success" });
        });

        app.MapPost(Trial + "/registeredcustomerdata/query", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            if (!HasApiKey(request, context))
            {
                return Json(401, new { status = "Unauthorized" });
            }

            context.Record("query", body);
            return Json(200, new { status = "Success", message = "Query submitted." });
        });

        app.MapPost(Trial + "/auth/sendotp", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            var to = Str(body, "emailOrPhone");
            if (!HasApiKey(request, context))
            {
                return Json(401, new { status = "FAILED", message = "Unauthorized." });
            }

            if (string.IsNullOrWhiteSpace(to))
            {
                return Json(200, new { status = "FAILED", message = "An e-mail address or phone number is required." });
            }

            var txId = Guid.NewGuid().ToString();
            var code = context.IssueCode(txId);
            context.Send(Str(body, "authType") == "SMS" ? "trial-sms" : "trial-email", to, "Your one-time passcode", "Your code is " + code + ".");
            return Json(200, new { status = "SUCCESS", txId });
        });

        app.MapPost(Trial + "/auth/validateotp", async (HttpRequest request) =>
        {
            var body = await ReadJsonAsync(request);
            if (!HasApiKey(request, context))
            {
                return Json(401, new { status = "FAILED", message = "Unauthorized." });
            }

            return context.CheckCode(Str(body, "txId"), Str(body, "token"))
                ? Json(200, new { status = "SUCCESS" })
                : Json(200, new { status = "FAILED", message = "Invalid or expired OTP." });
        });

        // The licence server's calls: always refused.
        foreach (var path in new[]
                 {
                     "/moas/rest/customer/key", "/moas/rest/customer/license", "/moas/api/backupcode/verify",
                     "/moas/api/backupcode/check", "/moas/api/backupcode/updatestatus"
                 })
        {
            app.MapPost(path, () => Json(403, new { status = "FAILED", message = "No licence can be granted here." }));
        }

        app.MapPost("/moas/api/plugin/metadata", (HttpRequest request) =>
            MakerGateway.CheckSignature(request, context)
            ?? Json(200, new { status = "SUCCESS", newVersion = Str(context.Data["maker"], "pluginVersion") }));

        app.MapPost("/moas/api/notify/send", async (HttpRequest request) =>
        {
            var email = (await ReadJsonAsync(request))["email"];
            var refusal = MakerGateway.CheckSignature(request, context);
            if (refusal != null)
            {
                return refusal;
            }

            context.Send("maker-notify", Str(email, "toEmail"), Str(email, "subject"), Str(email, "content"));
            return Json(200, new { status = "SUCCESS" });
        });

        app.MapPost("/moas/rest/customer/contact-us", async (HttpRequest request) =>
        {
            context.Record("contact-us", await ReadJsonAsync(request));
            return Results.Text("Query submitted.");
        });
    }

    private static bool HasApiKey(HttpRequest request, StubContext context)
    {
        var sent = request.Headers["X-API-KEY"].ToString();
        return context.Data["maker"]?["trialApiKeys"]?.AsArray().Any(key => key?.ToString() == sent) == true;
    }

    private static ConcurrentDictionary<string, string> LoadCustomers(string recordsPath)
    {
        var customers = new ConcurrentDictionary<string, string>();
        if (File.Exists(recordsPath))
        {
            foreach (var line in File.ReadLines(recordsPath).Where(l => l.Length > 0))
            {
                var record = JsonNode.Parse(line);
                if (Str(record, "kind") == "registration")
                {
                    customers[Str(record["value"], "email")] = Str(record["value"], "passwordHash");
                }
            }
        }

        return customers;
    }
}
