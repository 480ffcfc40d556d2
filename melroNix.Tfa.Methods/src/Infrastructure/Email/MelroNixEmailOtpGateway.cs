/*
 * Sends and checks email OTPs through a remote challenge service over HTTPS. SendAsync posts the
 * customer key, the email address and an EMAIL auth type to the challenge URL, and returns the
 * service's txId as the transaction id. VerifyAsync later posts that txId with the user's code to
 * the validate URL. Both calls rebuild the Timestamp and Authorization headers for every request,
 * reject non-success HTTP statuses, and read only the JSON status field to decide the outcome.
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
using melroNix.Tfa.Methods.Infrastructure.MelroNix;

namespace melroNix.Tfa.Methods.Infrastructure.Email
{
    /// <summary>
    /// Email OTP delivered by the hosted email-challenge service. Challenge and validate both POST JSON with
    /// signed Customer-Key/Timestamp/Authorization headers through <see cref="ITfaHttpClient"/>, so they are
    /// subject to its AllowedHosts enforcement.
    /// </summary>
    public sealed class MelroNixEmailOtpGateway : IEmailOtpGateway
    {
        private readonly ITfaHttpClient _httpClient;
        private readonly ITfaLogger _logger;

        public MelroNixEmailOtpGateway(ITfaHttpClient httpClient, ITfaLogger logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<TfaOperationResult> SendAsync(
            TfaContext context,
            TfaSettings settings,
            CancellationToken cancellationToken = default)
        {
            if (!settings.MelroNix.IsConfigured)
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix email gateway is not configured.");
            }

            if (string.IsNullOrWhiteSpace(context.Email))
            {
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Email address is required.");
            }

            // A configured gateway can still lack a usable host name. That case is also reported
            // as not configured, before any network call.
            if (!MelroNixUrlBuilder.TryBuildChallengeUrl(settings.MelroNix, out var challengeUrl))
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix HostName is not configured.");
            }

            try
            {
                // The pair is built per request from the customer key and API key, and goes into
                // the Timestamp and Authorization headers below alongside Customer-Key.
                var (timestamp, authorization) = MelroNixAuthHeaderBuilder.Build(
                    settings.MelroNix.CustomerKey,
                    settings.MelroNix.ApiKey);

                var payload = new Dictionary<string, string>
                {
                    ["customerKey"] = settings.MelroNix.CustomerKey,
                    ["email"] = context.Email,
                    ["authType"] = "EMAIL"
                };

                var body = JsonSerializer.Serialize(payload);

                var response = await _httpClient.SendAsync(new TfaHttpRequest
                {
                    Method = "POST",
                    Url = challengeUrl,
                    Body = body,
                    Headers =
                    {
                        ["Customer-Key"] = settings.MelroNix.CustomerKey,
                        ["Timestamp"] = timestamp,
                        ["Authorization"] = authorization
                    }
                }, cancellationToken).ConfigureAwait(false);

                // Any status outside the success range stops here, with the numeric code in the
                // message; the body of such a response is not read.
                if (!response.IsSuccessStatusCode)
                {
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
                }

                return ParseChallengeResponse(response.Body);
            }
            catch (Exception ex)
            {
                // Exceptions from the HTTP client, including the UnknownHostException for a host
                // that is not allowed, and from JSON parsing in ParseChallengeResponse all end
                // here as a generic Failed result.
                _logger.LogError("melroNix email OTP send failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send email OTP.");
            }
        }

        public async Task<TfaOperationResult> VerifyAsync(
            TfaContext context,
            TfaSettings settings,
            CancellationToken cancellationToken = default)
        {
            // Unlike SendAsync, no email is required, because the request carries only the
            // transaction id and the code.
            if (!settings.MelroNix.IsConfigured)
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix email gateway is not configured.");
            }

            if (!MelroNixUrlBuilder.TryBuildValidateUrl(settings.MelroNix, out var validateUrl))
            {
                return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "melroNix HostName is not configured.");
            }

            try
            {
                var (timestamp, authorization) = MelroNixAuthHeaderBuilder.Build(
                    settings.MelroNix.CustomerKey,
                    settings.MelroNix.ApiKey);

                // A missing TransactionId or Code is not checked here. It is serialized as JSON
                // null, and the service's reply decides the outcome.
                var payload = new Dictionary<string, string>
                {
                    ["txId"] = context.TransactionId,
                    ["token"] = context.Code
                };

                var body = JsonSerializer.Serialize(payload);

                var response = await _httpClient.SendAsync(new TfaHttpRequest
                {
                    Method = "POST",
                    Url = validateUrl,
                    Body = body,
                    Headers =
                    {
                        ["Customer-Key"] = settings.MelroNix.CustomerKey,
                        ["Timestamp"] = timestamp,
                        ["Authorization"] = authorization
                    }
                }, cancellationToken).ConfigureAwait(false);

                // An HTTP error on validate gives Failed, not InvalidCode. Only a parsed reply
                // without SUCCESS is treated as a wrong code.
                if (!response.IsSuccessStatusCode)
                {
                    return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
                }

                return ParseValidateResponse(response.Body);
            }
            catch (Exception ex)
            {
                _logger.LogError("melroNix email OTP verify failed.", ex);
                return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to verify email OTP.");
            }
        }

        private static TfaOperationResult ParseChallengeResponse(string body)
        {
            // A blank body is parsed as "{}", which has no status, so it reaches the failure
            // branch with the default message. Invalid JSON, or a status that is not a JSON string
            // or null, throws and is caught in SendAsync.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = document.RootElement;

            var status = root.TryGetProperty("status", out var statusElement)
                ? statusElement.GetString()
                : null;

            // The status is compared case-insensitively, so "success" also counts.
            if (string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                // An absent txId gives an empty transaction id while the result still reports
                // success; a JSON null txId gives null.
                var txId = root.TryGetProperty("txId", out var txElement)
                    ? txElement.GetString()
                    : string.Empty;

                return TfaOperationResult.Ok(transactionId: txId);
            }

            // The service's message is passed through when present and a string. A missing or null
            // message falls back to "Challenge failed.".
            var message = root.TryGetProperty("message", out var messageElement)
                ? messageElement.GetString() ?? "Challenge failed."
                : "Challenge failed.";

            return TfaOperationResult.Fail(TfaResultStatus.Failed, message);
        }

        private static TfaOperationResult ParseValidateResponse(string body)
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = document.RootElement;

            var status = root.TryGetProperty("status", out var statusElement)
                ? statusElement.GetString()
                : null;

            // Any outcome other than a SUCCESS status, including an empty body, maps to
            // InvalidCode.
            return string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase)
                ? TfaOperationResult.Ok()
                : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
        }
    }
}
