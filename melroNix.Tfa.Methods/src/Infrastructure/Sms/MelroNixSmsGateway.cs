/*
 * Sends an SMS one-time-code challenge and checks the returned code by posting JSON over
 * ITfaHttpClient to URLs from MelroNixUrlBuilder. SendAsync and VerifyAsync follow one path.
 * Settings and input checks fail fast without a request, MelroNixAuthHeaderBuilder supplies the
 * signed headers, an unsuccessful HTTP status becomes Failed, and the body goes to a parser. A
 * successful challenge returns the gateway's txId, which VerifyAsync later sends back as
 * context.TransactionId along with the code.
 */
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Infrastructure.MelroNix;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Infrastructure.Sms
{
    public sealed class MelroNixSmsGateway : ISmsOtpGateway
    {
        private readonly ITfaHttpClient _httpClient;
        private readonly ITfaLogger _logger;

        public MelroNixSmsGateway(ITfaHttpClient httpClient, ITfaLogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// The checks run in order, so a gateway that is not configured reports
        /// GatewayNotConfigured even when the phone is also blank.
        /// </summary>
        public async Task<TfaOperationResult> SendAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            if (!settings.MelroNix.IsConfigured)
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix SMS gateway is not configured.");
            }

            if (string.IsNullOrWhiteSpace(context.Phone))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Phone number is required.");
            }

            // A failed URL build is also reported as GatewayNotConfigured, not as Failed.
            if (!MelroNixUrlBuilder.TryBuildChallengeUrl(settings.MelroNix, out var url))
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix HostName is not configured.");
            }

            try
            {
                // The timestamp and the authorization value come from one call and are sent
                // together.
                var (timestamp, authorization) = MelroNixAuthHeaderBuilder.Build(
                    settings.MelroNix.CustomerKey,
                    settings.MelroNix.ApiKey);

                // Serializing a string dictionary gives a flat object such as
                // {"customerKey":"k","phone":"p","authType":"SMS"}, with the key casing kept.
                var body = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["customerKey"] = settings.MelroNix.CustomerKey,
                    ["phone"] = context.Phone,
                    ["authType"] = "SMS",
                });

                // The Headers = { ... } form adds entries to the dictionary the request already
                // holds instead of assigning a new one, so it relies on TfaHttpRequest creating
                // Headers itself.
                var request = new TfaHttpRequest
                {
                    Method = "POST",
                    Url = url,
                    Body = body,
                    Headers =
                    {
                        ["Customer-Key"] = settings.MelroNix.CustomerKey,
                        ["Timestamp"] = timestamp,
                        ["Authorization"] = authorization,
                    },
                };

                var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
                }

                return ParseChallengeResponse(response.Body);
            }
            catch (System.Exception ex)
            {
                // Everything thrown inside the try lands here, including JSON errors from the
                // parser and OperationCanceledException, so a cancellation is logged and reported
                // as Failed.
                _logger.LogError("melroNix SMS OTP send failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send SMS OTP.");
            }
        }

        public async Task<TfaOperationResult> VerifyAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
        {
            if (!settings.MelroNix.IsConfigured)
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix SMS gateway is not configured.");
            }

            if (!MelroNixUrlBuilder.TryBuildValidateUrl(settings.MelroNix, out var url))
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix HostName is not configured.");
            }

            try
            {
                var (timestamp, authorization) = MelroNixAuthHeaderBuilder.Build(
                    settings.MelroNix.CustomerKey,
                    settings.MelroNix.ApiKey);

                var body = JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["txId"] = context.TransactionId,
                    ["token"] = context.Code,
                });

                var request = new TfaHttpRequest
                {
                    Method = "POST",
                    Url = url,
                    Body = body,
                    Headers =
                    {
                        ["Customer-Key"] = settings.MelroNix.CustomerKey,
                        ["Timestamp"] = timestamp,
                        ["Authorization"] = authorization,
                    },
                };

                var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
                }

                // A success HTTP status with a non-SUCCESS body maps to InvalidCode, while HTTP
                // errors and exceptions map to Failed, so a wrong code can be told apart from a
                // transport failure.
                return ParseValidateResponse(response.Body);
            }
            catch (System.Exception ex)
            {
                _logger.LogError("melroNix SMS OTP verify failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to verify SMS OTP.");
            }
        }

        /// <summary>
        /// An empty body is parsed as {} and ends in the default failure message, and the status
        /// matches SUCCESS ignoring case. For example, {"status":"success","txId":"t1"} gives Ok
        /// with transaction id "t1", a SUCCESS without txId gives Ok with an empty id, and
        /// {"status":"FAILED","message":"m"} gives Fail with "m".
        /// </summary>
        private static TfaOperationResult ParseChallengeResponse(string body)
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var statusProp) &&
                string.Equals(statusProp.GetString(), "SUCCESS", System.StringComparison.OrdinalIgnoreCase))
            {
                var txId = root.TryGetProperty("txId", out var txProp) ? txProp.GetString() : string.Empty;
                return TfaOperationResult.Ok(transactionId: txId);
            }

            // A message of JSON null yields null from GetString, which the ?? replaces with the
            // default text.
            var message = root.TryGetProperty("message", out var messageProp)
                ? messageProp.GetString() ?? "Challenge failed."
                : "Challenge failed.";

            return TfaOperationResult.Fail(TfaResultStatus.Failed, message);
        }

        /// <summary>
        /// Only the status is read; a missing or different status, or an empty body, yields
        /// InvalidCode and drops any server message.
        /// </summary>
        private static TfaOperationResult ParseValidateResponse(string body)
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (root.TryGetProperty("status", out var statusProp) &&
                string.Equals(statusProp.GetString(), "SUCCESS", System.StringComparison.OrdinalIgnoreCase))
            {
                return TfaOperationResult.Ok();
            }

            return TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
        }
    }
}
