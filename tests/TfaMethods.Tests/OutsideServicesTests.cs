/*
 * Checks each OTP method that reaches an outside service, and Duo, against the running services.
 * Settings builds one complete TfaSettings with every account, and each test changes only the
 * fields that pick a route before Method builds a fresh method through the public builder. The
 * wrapping SettingsProvider returns that same object. Sent codes are never returned by the
 * methods, so they are read back from the services' JSON-lines outbox, where the test also checks
 * that nothing was sent. One test drives the in-memory OTP store directly to check expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.DependencyInjection;
using melroNix.Tfa.Methods.Infrastructure.Otp;
using Xunit;

namespace TfaMethods.Tests
{
    /// <summary>
    /// The methods that reach outside services, against the running stand-ins (stubs/Services, started by
    /// scripts/test; accounts as in its data.json). Codes are read from its outbox.
    /// </summary>
    public class OutsideServicesTests
    {
        /// <summary>
        /// The services listen on this HTTPS port, and 443 is assumed when the variable is unset.
        /// </summary>
        private static readonly string HttpsPort = Environment.GetEnvironmentVariable("SERVICES_HTTPS_PORT") ?? "443";
        /// <summary>
        /// The default port is left out of the host name, e.g. 443 gives "localhost" and 8443 gives
        /// "localhost:8443". This host serves both the gateway and Duo.
        /// </summary>
        private static readonly string Host = HttpsPort == "443" ? "localhost" : "localhost:" + HttpsPort;

        [Theory]
        [InlineData("email-smtp")]
        [InlineData("email-gateway")]
        [InlineData("sms-gateway")]
        [InlineData("sms-twilio")]
        [InlineData("sms-vonage-v1")]
        [InlineData("sms-vonage-v2")]
        public async Task SendsACodeThatVerifiesOnceAndRejectsAWrongOne(string job)
        {
            var settings = Settings();
            // Every job whose name starts with "email" is an email method; all the others are SMS.
            var type = job.StartsWith("email") ? TfaMethodType.EmailOtp : TfaMethodType.SmsOtp;
            // Only the smtp job sends through the configured SMTP server (Custom). The gateway
            // email job uses Plugin mode, which goes through the gateway account.
            settings.Email.Mode = job == "email-smtp" ? EmailGatewayMode.Custom : EmailGatewayMode.Plugin;
            settings.Sms.TwilioEnabled = job == "sms-twilio";
            settings.Sms.VonageEnabled = job.StartsWith("sms-vonage");
            // V1 is chosen only for the v1 job. Other jobs get V2, which has no effect unless
            // Vonage is enabled.
            settings.Sms.VonageVersion = job == "sms-vonage-v1" ? VonageApiVersion.V1 : VonageApiVersion.V2;
            var method = Method(settings, type);
            // Makes a seven-digit number that keeps runs apart. Taking the remainder first keeps
            // the value within ±8999999, so Math.Abs never sees int.MinValue. For example, a hash
            // with remainder -42 gives 42 + 1000000 = 1000042, and the phone becomes
            // "+15551000042".
            var number = (1000000 + Math.Abs(Guid.NewGuid().GetHashCode() % 9000000)).ToString();
            var context = new TfaContext { Email = "user" + number + "@example.test", Phone = "+1555" + number };

            var sent = await method.SendCodeAsync(context);
            Assert.Equal(TfaResultStatus.Success, sent.Status);
            // The outbox records a Vonage recipient as the number without its leading '+', so the
            // test looks it up as "1555" plus the number. Email and the other SMS routes are
            // recorded under the address or phone exactly as given.
            var code = CodeSentTo(type == TfaMethodType.EmailOtp ? context.Email : job.StartsWith("sms-vonage") ? "1555" + number : context.Phone);
            context.TransactionId = sent.TransactionId;

            // "1234" can never equal a code of another value, and "4321" is used only when the
            // real code is "1234", so this check always uses a wrong code.
            context.Code = code == "1234" ? "4321" : "1234";
            // The wrong code must fail without using up the real one, because the correct code is
            // expected to pass straight after.
            Assert.NotEqual(TfaResultStatus.Success, (await method.VerifyCodeAsync(context)).Status);
            context.Code = code;
            Assert.Equal(TfaResultStatus.Success, (await method.VerifyCodeAsync(context)).Status);
            if (job == "email-smtp")
            {
                // Over SMTP the library keeps the code itself and consumes it; the gateways keep theirs.
                Assert.NotEqual(TfaResultStatus.Success, (await method.VerifyCodeAsync(context)).Status);
            }
        }

        [Theory]
        [InlineData(TfaMethodType.DuoPush, "alice", null, TfaResultStatus.Success)]
        [InlineData(TfaMethodType.DuoPush, "bob", null, TfaResultStatus.Failed)]
        [InlineData(TfaMethodType.DuoPush, "carol", null, TfaResultStatus.Inactive)]
        [InlineData(TfaMethodType.DuoPush, "newcomer", null, TfaResultStatus.Enroll)]
        [InlineData(TfaMethodType.DuoPasscode, "alice", "246810", TfaResultStatus.Success)]
        [InlineData(TfaMethodType.DuoPasscode, "alice", "135790", TfaResultStatus.InvalidCode)]
        public async Task DuoAnswersAsTheUserAndTheirDeviceDo(TfaMethodType type, string user, string passcode, TfaResultStatus expected)
        {
            // Each row's outcome comes from how the services treat that username's account and
            // device, not from anything in the request beyond user and passcode.
            var method = Method(Settings(), type);
            var context = new TfaContext { Username = user, Code = passcode };

            // Push starts the approval through SendCodeAsync and gets its answer there, while a
            // passcode is checked through VerifyCodeAsync with Code filled in.
            var result = type == TfaMethodType.DuoPush ? await method.SendCodeAsync(context) : await method.VerifyCodeAsync(context);

            Assert.Equal(expected, result.Status);
        }

        [Fact]
        public async Task AHostOutsideAllowedHostsIsRefusedBeforeAnythingIsSent()
        {
            var settings = Settings();
            // Replacing the list leaves out localhost, where both the gateway and SMTP run, so no
            // send is allowed.
            settings.AllowedHosts = new List<string> { "gateway.example" };
            // The unique address makes the outbox check below specific to this run.
            var email = "refused" + Guid.NewGuid().ToString("N") + "@example.test";

            var result = await Method(settings, TfaMethodType.EmailOtp).SendCodeAsync(new TfaContext { Email = email });

            Assert.Equal(TfaResultStatus.Failed, result.Status);
            // The host check must happen before any request, so no outbox line may exist for this
            // address.
            Assert.DoesNotContain(Outbox(), line => line.GetProperty("to").GetString() == email);
        }

        [Fact]
        public async Task AnExpiredCodeFails()
        {
            var store = new InMemoryOtpStore();
            // Stores a code that expired one second ago, so the code is correct but already
            // expired.
            await store.StoreAsync("jdoe@example.test", "123456", DateTime.UtcNow.AddSeconds(-1));

            // Correct but expired must fail just as a wrong code does.
            Assert.False(await store.ValidateAndConsumeAsync("jdoe@example.test", "123456"));
        }

        private static ITwoFactorMethod Method(TfaSettings settings, TfaMethodType type)
        {
            // Builds a new provider, builder and factory on every call, so settings changed in one
            // test never reach another.
            return new TfaMethodsBuilder().UseSettingsProvider(new SettingsProvider(settings)).Build().Factory.GetMethod(type);
        }

        private static string CodeSentTo(string recipient)
        {
            // Parses the recipient from the JSON "to" field, so spacing in the file does not
            // matter, and takes the newest message because earlier sends to the same recipient may
            // remain.
            var text = Outbox().Last(line => line.GetProperty("to").GetString() == recipient).GetProperty("text").GetString();
            return Regex.Match(text, @"code is:? (\d+)").Groups[1].Value;
        }

        private static List<JsonElement> Outbox()
        {
            // SERVICES_OUTBOX overrides the location; otherwise the outbox is found under the
            // solution root.
            var path = Environment.GetEnvironmentVariable("SERVICES_OUTBOX");
            if (path == null)
            {
                var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries until the directory holding Program.slnx, the
                // solution root that contains .run/services.
                while (!File.Exists(Path.Combine(root.FullName, "Program.slnx")))
                {
                    root = root.Parent;
                }

                path = Path.Combine(root.FullName, ".run", "services", "outbox.jsonl");
            }

            // Empty lines, such as one after a trailing newline, are skipped because each
            // remaining line must parse as one JSON object. The whole file is read again on each
            // call so that new messages are seen.
            return File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        }

        /// <summary>The stand-ins' addresses and the accounts of stubs/Services/data.json.</summary>
        private static TfaSettings Settings()
        {
            // Every account is filled in at once, so any route a test switches on finds its
            // credentials. The email body puts the code after "code is", which is the pattern
            // CodeSentTo extracts.
            return new TfaSettings
            {
                MelroNix = { HostName = Host, CustomerKey = "100001", ApiKey = "maker-api-key-100001" },
                Email =
                {
                    OtpLength = 6,
                    OtpValidityMinutes = 5,
                    Smtp =
                    {
                        Host = "localhost",
                        Port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "2525"),
                        EnableSsl = true,
                        UseBasicAuth = true,
                        Username = "mailer@example.test",
                        Password = "mailer-password",
                        FromAddress = "mailer@example.test"
                    },
                    Branding = { Subject = "Sign-in code", BodyTemplate = "Your code is {{OTP}}." }
                },
                Sms =
                {
                    TwilioAccountSid = "AC00000000000000000000000000000001",
                    TwilioAuthToken = "twilio-auth-token",
                    TwilioSmsServiceId = "VA00000000000000000000000000000001",
                    VonageApiKey = "vonage-key",
                    VonageApiSecret = "vonage-secret",
                    VonageBearerToken = "vonage-bearer-token",
                    VonageBrandName = "Tests"
                },
                Duo = { IntegrationKey = "DIEXAMPLE0000000000", SecretKey = "duo-secret-key-example-0000000000000000", ApiHost = Host },
                AllowedHosts = new List<string> { "localhost", "api.nexmo.com" }
            };
        }

        /// <summary>
        /// Hands the builder a fixed settings object rather than loading settings from storage.
        /// </summary>
        private sealed class SettingsProvider : ITfaSettingsProvider
        {
            private readonly TfaSettings _settings;

            public SettingsProvider(TfaSettings settings)
            {
                _settings = settings;
            }

            /// <summary>
            /// Both methods return the very instance passed in, so the synchronous and asynchronous
            /// paths see the same values, including changes made after construction.
            /// </summary>
            public TfaSettings GetSettings() => _settings;

            public Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default) => Task.FromResult(_settings);
        }
    }
}
