/*
 * Builds one settings object, wraps it in a provider, and builds the method factory from that
 * provider. A single context then carries the job's argument as username, e-mail and phone alike.
 * The switch picks a method by job name, adjusting the shared settings first for some jobs. Jobs
 * that send a code go through SendAndVerifyAsync. Exit codes are 2 for bad usage, 1 when sending
 * fails, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;
using melroNix.Tfa.Methods.Infrastructure.DependencyInjection;
using melroNix.Tfa.Methods.Methods;

// Runs one two-factor job of 001 against the stand-ins of stubs/Services (accounts as in its data.json) and prints
// each result. A job that sends a code then reads the code from standard input (see the stand-ins' outbox).
// Usage: mono TfaMethodsExample.exe JOB ARGS
internal static class Program
{
    /// <summary>
    /// Printed on too few arguments or an unknown job; the job names in the switch below must match
    /// this text.
    /// </summary>
    private const string Usage = @"usage: TfaMethodsExample JOB ARGS
  totp SECRET CODE            verify an authenticator app's code for a secret: its text, which
                              the app holds Base32-encoded (as 002's setup shows it)
  email-smtp EMAIL            e-mail OTP over SMTP (STARTTLS, AUTH)
  email-gateway EMAIL         e-mail OTP over the maker's gateway
  sms-gateway PHONE           SMS OTP over the maker's gateway
  sms-twilio PHONE            SMS OTP over Twilio Verify
  sms-vonage PHONE [v1|v2]    SMS OTP over Vonage Verify
  duo-push USER               Duo push (alice approves, bob denies)
  duo-passcode USER PASSCODE  Duo passcode (alice: 246810)
  backup CODE                 backup code of jdoe (12345678 or 87654321), checked twice";

    private static async Task<int> Main(string[] args)
    {
        // Every job needs at least one argument after its name; totp and duo-passcode need two,
        // and without the second their when clauses fail and control falls to the default usage
        // case.
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var settings = Settings();
        // The provider serves this very settings instance, so the changes made in the switch land
        // in the object it hands out.
        var provider = new SettingsProvider(settings);
        var factory = new TfaMethodsBuilder().UseSettingsProvider(provider).Build().Factory;
        // The user id is fixed, while the one argument fills username, e-mail and phone so that
        // the same context suits every job.
        var context = new TfaContext { UserId = "jdoe", Username = args[1], Email = args[1], Phone = args[1] };
        switch (args[0])
        {
            // Verifies against a fresh context holding only the secret and the code, not the
            // shared one.
            case "totp" when args.Length > 2:
                Print("verify", await factory.GetMethod(TfaMethodType.GoogleAuthenticator)
                    .VerifyCodeAsync(new TfaContext { Secret = args[1], Code = args[2] }));
                return 0;
            case "email-smtp":
                // Switches e-mail to Custom mode before the method is used; the email-gateway job
                // leaves the mode as built.
                settings.Email.Mode = EmailGatewayMode.Custom;
                return await SendAndVerifyAsync(factory.GetMethod(TfaMethodType.EmailOtp), context);
            case "email-gateway":
                return await SendAndVerifyAsync(factory.GetMethod(TfaMethodType.EmailOtp), context);
            case "sms-gateway":
                return await SendAndVerifyAsync(factory.GetMethod(TfaMethodType.SmsOtp), context);
            case "sms-twilio":
                // Turns Twilio on and makes it the active gateway; the sms-gateway job runs with
                // neither set.
                settings.Sms.TwilioEnabled = true;
                settings.Sms.ActiveGateway = SmsGatewayType.Twilio;
                return await SendAndVerifyAsync(factory.GetMethod(TfaMethodType.SmsOtp), context);
            case "sms-vonage":
                settings.Sms.VonageEnabled = true;
                settings.Sms.ActiveGateway = SmsGatewayType.Vonage;
                // A missing third argument, or any value other than v1, selects V2.
                settings.Sms.VonageVersion = args.Length > 2 && args[2] == "v1" ? VonageApiVersion.V1 : VonageApiVersion.V2;
                return await SendAndVerifyAsync(factory.GetMethod(TfaMethodType.SmsOtp), context);
            case "duo-push":
                // Push only sends; no code is typed back, so no verify step follows.
                Print("push", await factory.GetMethod(TfaMethodType.DuoPush).SendCodeAsync(context));
                return 0;
            case "duo-passcode" when args.Length > 2:
                context.Code = args[2];
                Print("passcode", await factory.GetMethod(TfaMethodType.DuoPasscode).VerifyCodeAsync(context));
                return 0;
            case "backup":
                // The library's caller hands in the store of its users' backup codes.
                var method = new BackupCodeMethod(provider, new BackupCodeStore("jdoe", "12345678", "87654321"));
                context.Code = args[1];
                Print("verify", await method.VerifyCodeAsync(context));
                // Checks the same code twice: the store removes a code on its first successful
                // check, so the store cannot match it a second time.
                Print("again", await method.VerifyCodeAsync(context));
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>
    /// Sends a code and returns 1 unless sending succeeded; otherwise it reads the code from
    /// standard input and verifies it together with the send's transaction id.
    /// </summary>
    private static async Task<int> SendAndVerifyAsync(ITwoFactorMethod method, TfaContext context)
    {
        var sent = await method.SendCodeAsync(context);
        Print("send", sent);
        if (sent.Status != TfaResultStatus.Success)
        {
            return 1;
        }

        Console.Write("code: ");
        // At end of input ReadLine returns null, which passes through as a null Code; otherwise
        // surrounding whitespace is trimmed.
        context.Code = Console.ReadLine()?.Trim();
        // Copies the transaction id from the send result into the context used for verification.
        context.TransactionId = sent.TransactionId;
        Print("verify", await method.VerifyCodeAsync(context));
        return 0;
    }

    private static void Print(string step, TfaOperationResult result)
    {
        // Appends the message and the transaction id only when they are present; for example,
        // Success with id 42 and no message prints "send: Success (transaction 42)".
        Console.WriteLine($"{step}: {result.Status}"
                          + (result.Message != null ? " - " + result.Message : "")
                          + (result.TransactionId != null ? " (transaction " + result.TransactionId + ")" : ""));
    }

    /// <summary>The stand-ins' addresses and the accounts of stubs/Services/data.json.</summary>
    private static TfaSettings Settings()
    {
        // The HTTPS port comes from SERVICES_HTTPS_PORT, default 443. On 443 the host is plain
        // localhost; otherwise port 8443, for example, gives localhost:8443, which the maker API
        // and Duo settings both use.
        var https = Environment.GetEnvironmentVariable("SERVICES_HTTPS_PORT") ?? "443";
        var host = https == "443" ? "localhost" : "localhost:" + https;
        return new TfaSettings
        {
            MelroNix = { HostName = host, CustomerKey = "100001", ApiKey = "maker-api-key-100001" },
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
                    FromAddress = "mailer@example.test",
                    FromDisplayName = "TFA example"
                },
                Branding = { Subject = "Your sign-in code", BodyTemplate = "Hello {{DISPLAYNAME}},\nyour code is {{OTP}} (valid until {{OTP_EXPIRY}})." }
            },
            Sms =
            {
                TwilioAccountSid = "AC00000000000000000000000000000001",
                TwilioAuthToken = "twilio-auth-token",
                TwilioSmsServiceId = "VA00000000000000000000000000000001",
                VonageApiKey = "vonage-key",
                VonageApiSecret = "vonage-secret",
                VonageBearerToken = "vonage-bearer-token",
                VonageBrandName = "TFA example"
            },
            Duo = { IntegrationKey = "DIEXAMPLE0000000000", SecretKey = "duo-secret-key-example-0000000000000000", ApiHost = host },
            AllowedHosts = new List<string> { "localhost", "api.nexmo.com" }
        };
    }

    /// <summary>
    /// Serves one fixed settings instance, both directly and as a completed task. Nothing is
    /// copied, so later edits to that instance are seen by every caller.
    /// </summary>
    private sealed class SettingsProvider : ITfaSettingsProvider
    {
        private readonly TfaSettings _settings;

        public SettingsProvider(TfaSettings settings)
        {
            _settings = settings;
        }

        public TfaSettings GetSettings() => _settings;

        public Task<TfaSettings> GetSettingsAsync(CancellationToken cancellationToken = default) => Task.FromResult(_settings);
    }

    /// <summary>One user's single-use backup codes, kept in memory.</summary>
    private sealed class BackupCodeStore : IBackupCodeStore
    {
        private readonly string _userId;
        /// <summary>
        /// A set, so duplicate codes collapse into one and each code can be consumed once.
        /// </summary>
        private readonly HashSet<string> _codes;

        /// <summary>
        /// params lets the codes be listed inline; an explicitly passed null array makes the
        /// HashSet constructor throw.
        /// </summary>
        public BackupCodeStore(string userId, params string[] codes)
        {
            _userId = userId;
            _codes = new HashSet<string>(codes);
        }

        public Task<bool> ValidateAndConsumeAsync(string userId, string code, CancellationToken cancellationToken = default)
        {
            // The && short-circuits, so a code is consumed only for the matching user; Remove
            // returns true only while the code is still present, which makes each code single-use.
            return Task.FromResult(userId == _userId && _codes.Remove(code));
        }
    }
}
