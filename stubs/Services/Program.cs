// Stand-in for the outside services the project calls, which can't be had here. One process, loopback only:
//   SMTP                      Smtp.cs          the mail server of 001's SmtpEmailSender (STARTTLS, AUTH PLAIN/LOGIN)
//   the maker's OTP gateway   MakerGateway.cs  /moas/api/auth/challenge and /validate (001's e-mail and SMS gateways)
//   the maker's trial and     MakerApi.cs      trial sign-up, support query, trial OTP (both plug-ins), paid API
//   licence API                                (002): the licence calls always refuse, registration grants no licence
//   Duo Auth API v2           Duo.cs           preauth, auth (push, passcode), signed requests
//   Twilio Verify             Twilio.cs        verify.twilio.com (host mapped to 127.0.0.1 by the scripts)
//   Vonage Verify v1 and v2   Vonage.cs        api.nexmo.com (host mapped to 127.0.0.1 by the scripts)
// Accounts, keys and Duo users come from the data file. Each code is random, kept until it is checked right once or
// expires. Every message "sent" is appended to the outbox file, one JSON object a line ({time, via, to, subject, text}).
// Options: --https-port 443 --smtp-port 2525 --cert server.crt --key server.key --data data.json
//          --outbox outbox.jsonl --records records.jsonl --code-seconds 600
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Services;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var certificate = X509Certificate2.CreateFromPemFile(config["cert"], config["key"]);
var context = new StubContext(
    JsonNode.Parse(File.ReadAllText(config["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"))),
    config["outbox"] ?? "outbox.jsonl",
    config["records"] ?? "records.jsonl",
    TimeSpan.FromSeconds(int.Parse(config["code-seconds"] ?? "600")));

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(
    IPAddress.Loopback, int.Parse(config["https-port"] ?? "443"), listen => listen.UseHttps(certificate)));

var app = builder.Build();
MakerGateway.Map(app, context);
MakerApi.Map(app, context);
Duo.Map(app, context);
Twilio.Map(app, context);
Vonage.Map(app, context);
_ = new Smtp(context, certificate).RunAsync(int.Parse(config["smtp-port"] ?? "2525"));
app.Run();

namespace Services
{
    /// <summary>What the services share: the data file, the outbox, the records and the pending codes.</summary>
    public sealed class StubContext(JsonNode data, string outboxPath, string recordsPath, TimeSpan codeLifetime)
    {
        private readonly ConcurrentDictionary<string, (string Code, DateTime Expires)> _codes = new();
        private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly object _fileLock = new();

        public JsonNode Data { get; } = data;
        public string RecordsPath { get; } = recordsPath;

        /// <summary>A new random code of the given length under the given id.</summary>
        public string IssueCode(string id, int digits = 6)
        {
            var code = RandomNumberGenerator.GetInt32((int)Math.Pow(10, digits)).ToString("D" + digits);
            _codes[id] = (code, DateTime.UtcNow + codeLifetime);
            return code;
        }

        /// <summary>True once for the right code before it expires; a wrong code leaves it for another try.</summary>
        public bool CheckCode(string id, string code)
        {
            if (id == null || !_codes.TryGetValue(id, out var entry))
            {
                return false;
            }

            if (DateTime.UtcNow >= entry.Expires)
            {
                _codes.TryRemove(id, out _);
                return false;
            }

            return entry.Code == code && _codes.TryRemove(KeyValuePair.Create(id, entry));
        }

        public void Send(string via, string to, string subject, string text)
        {
            Append(outboxPath, new { time = DateTime.UtcNow, via, to, subject, text });
        }

        public void Record(string kind, object value)
        {
            Append(RecordsPath, new { time = DateTime.UtcNow, kind, value });
        }

        private void Append(string path, object line)
        {
            lock (_fileLock)
            {
                File.AppendAllText(path, JsonSerializer.Serialize(line, Relaxed) + "\n");
            }
        }

        public static IResult Json(int status, object body) => Results.Json(body, statusCode: status);

        /// <summary>The request body as a JSON object (empty when it is none), names matched as sent.</summary>
        public static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
        {
            try
            {
                return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }

        public static string Str(JsonNode node, string name) => node?[name] is JsonValue value ? value.ToString() : null;

        public static string Sha512Hex(string text) =>
            Convert.ToHexStringLower(SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }
}
