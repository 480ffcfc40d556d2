/*
 * Talks to Duo through a signed client. Each public operation checks the Duo keys and the
 * username. CallAsync then posts form parameters and parses the JSON envelope into a private
 * DuoAnswer, and the caller maps Duo's result string to a status. Missing configuration or input,
 * Duo error envelopes and any exception (which is logged) all come back as a failed result with a
 * message, never as a thrown error. Push and passcode share AuthenticateAsync and differ only in
 * their parameters and in the status reported on a deny.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Infrastructure.Duo
{
    /// <summary>
    /// Preauth, push and passcode authentication of Duo's Auth API v2, signed by <see cref="DuoApiClient"/>.
    /// A client is made per call from the settings passed in, so changed keys apply to the next call.
    /// </summary>
    public sealed class DuoAuthService : IDuoAuthService
    {
        private const string PreauthPath = "/auth/v2/preauth";
        private const string AuthPath = "/auth/v2/auth";

        private readonly ITfaHttpClient _httpClient;
        private readonly ITfaLogger _logger;

        public DuoAuthService(ITfaHttpClient httpClient, ITfaLogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<DuoPreauthResult> PreauthAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            // Blank keys fail before any network call. settings.Duo must be non-null, because this
            // check runs outside the try block.
            if (!IsConfigured(settings.Duo))
            {
                return new DuoPreauthResult { Status = DuoPreauthStatus.Failed, Message = "Duo is not configured." };
            }

            if (string.IsNullOrWhiteSpace(context.Username))
            {
                return new DuoPreauthResult { Status = DuoPreauthStatus.Failed, Message = "Username is required." };
            }

            try
            {
                // Only the username is sent. Duo's answer decides whether the user may
                // authenticate, must enroll or is denied.
                var response = await CallAsync(settings.Duo, PreauthPath, new Dictionary<string, string>
                {
                    ["username"] = context.Username
                }, cancellationToken).ConfigureAwait(false);

                if (response.Error != null)
                {
                    return new DuoPreauthResult { Status = DuoPreauthStatus.Failed, Message = response.Error };
                }

                // Example: the result "enroll" gives Enroll, with the portal URL copied below. A
                // missing result, or a value not listed here such as "allow", falls to Failed.
                var status = response.Result switch
                {
                    "auth" => DuoPreauthStatus.AccountActive,
                    "enroll" => DuoPreauthStatus.Enroll,
                    "deny" => DuoPreauthStatus.Inactive,
                    _ => DuoPreauthStatus.Failed
                };

                return new DuoPreauthResult
                {
                    Status = status,
                    Message = response.StatusMessage,
                    EnrollmentUrl = response.EnrollPortalUrl
                };
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation or malformed JSON, is logged and turned
                // into Failed, so it never reaches the caller.
                _logger.LogError("Duo preauth failed.", ex);
                return new DuoPreauthResult { Status = DuoPreauthStatus.Failed, Message = "Duo preauth failed." };
            }
        }

        /// <summary>
        /// Sends a push to the user's first capable device and waits for the answer.
        /// </summary>
        public Task<TfaOperationResult> AuthenticatePushAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            // The dictionary is built before AuthenticateAsync checks the username, and a blank
            // username is rejected there before anything is sent. A deny maps to Failed, since no
            // code was entered.
            return AuthenticateAsync(context, settings, new Dictionary<string, string>
            {
                ["username"] = context.Username,
                ["factor"] = "push",
                ["device"] = "auto"
            }, TfaResultStatus.Failed, cancellationToken);
        }

        public Task<TfaOperationResult> AuthenticatePasscodeAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            // This check runs before the configuration check, so with Duo unconfigured a blank
            // passcode still reports Failed rather than GatewayNotConfigured.
            if (string.IsNullOrWhiteSpace(context.Code))
            {
                return Task.FromResult(TfaOperationResult.Fail(TfaResultStatus.Failed, "Passcode is required."));
            }

            // The passcode is trimmed, so " 123456 " is sent as "123456". A deny maps to
            // InvalidCode, so callers can treat it as a wrong code.
            return AuthenticateAsync(context, settings, new Dictionary<string, string>
            {
                ["username"] = context.Username,
                ["factor"] = "passcode",
                ["passcode"] = context.Code.Trim()
            }, TfaResultStatus.InvalidCode, cancellationToken);
        }

        /// <summary>
        /// Duo's "allow" is success; "deny" is reported with the given status and Duo's message.
        /// </summary>
        private async Task<TfaOperationResult> AuthenticateAsync(
            TfaContext context,
            TfaSettings settings,
            IDictionary<string, string> parameters,
            TfaResultStatus denyStatus,
            CancellationToken cancellationToken)
        {
            if (!IsConfigured(settings.Duo))
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "Duo is not configured.");
            }

            if (string.IsNullOrWhiteSpace(context.Username))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Username is required.");
            }

            try
            {
                // Push and passcode post to the same endpoint; the factor parameter tells them
                // apart.
                var response = await CallAsync(settings.Duo, AuthPath, parameters, cancellationToken).ConfigureAwait(false);
                if (response.Error != null)
                {
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, response.Error);
                }

                // Any result other than exactly "allow", including "deny", a missing result or
                // another value, takes the deny branch. Without a status_msg, the fixed message is
                // used.
                return response.Result == "allow"
                    ? TfaOperationResult.Ok(message: response.StatusMessage, username: context.Username)
                    : TfaOperationResult.Fail(denyStatus, response.StatusMessage ?? "Duo denied the authentication.");
            }
            catch (Exception ex)
            {
                // Exceptions, cancellation included, are logged and reported as Failed rather than
                // rethrown.
                _logger.LogError("Duo authentication failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Duo authentication failed.");
            }
        }

        /// <summary>
        /// Duo answers {"stat":"OK","response":{...}} or {"stat":"FAIL","message":...,"message_detail":...}.
        /// </summary>
        private async Task<DuoAnswer> CallAsync(DuoSettings duo, string path, IDictionary<string, string> parameters, CancellationToken cancellationToken)
        {
            // A fresh DuoApiClient per call picks up the keys from the settings passed in; only
            // the HTTP client is reused.
            var client = new DuoApiClient(_httpClient, duo);
            var response = await client.CallAsync("POST", path, parameters, cancellationToken).ConfigureAwait(false);

            // A blank body parses as an empty object and ends in the error branch, for example
            // "Duo returned HTTP 502.". A body that is not JSON makes Parse throw, and the
            // callers' catch blocks handle that.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body);
            var root = document.RootElement;
            // Success needs stat to be exactly "OK" and a response property to be present;
            // anything else is treated as an error.
            if (GetString(root, "stat") != "OK" || !root.TryGetProperty("response", out var body))
            {
                var message = GetString(root, "message") ?? $"Duo returned HTTP {response.StatusCode}.";
                var detail = GetString(root, "message_detail");
                // Example: message "Invalid request parameters" with detail "username" gives
                // "Invalid request parameters: username".
                return new DuoAnswer { Error = detail == null ? message : message + ": " + detail };
            }

            return new DuoAnswer
            {
                Result = GetString(body, "result"),
                StatusMessage = GetString(body, "status_msg"),
                EnrollPortalUrl = GetString(body, "enroll_portal_url")
            };
        }

        /// <summary>
        /// Returns null unless the element is an object holding the property as a JSON string.
        /// Numbers, nulls and missing properties all read as null, so unexpected shapes never throw
        /// here.
        /// </summary>
        private static string GetString(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object
                   && element.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// All three values must be non-blank; whitespace-only counts as missing.
        /// </summary>
        private static bool IsConfigured(DuoSettings duo)
        {
            return !string.IsNullOrWhiteSpace(duo.IntegrationKey)
                   && !string.IsNullOrWhiteSpace(duo.SecretKey)
                   && !string.IsNullOrWhiteSpace(duo.ApiHost);
        }

        /// <summary>
        /// Parsed Duo reply: either Error is set, or the three response fields are, any of which
        /// may be null.
        /// </summary>
        private sealed class DuoAnswer
        {
            public string Result { get; set; }
            public string StatusMessage { get; set; }
            public string EnrollPortalUrl { get; set; }
            public string Error { get; set; }
        }
    }
}
