/*
 * Sends and checks SMS codes through Vonage Verify, using either the V1 form API or the V2 JSON
 * API depending on the configured version. Each public method checks the credentials that version
 * needs and its own inputs, then calls the matching helper through the shared HTTP client. The
 * helpers turn a non-success HTTP status into a Failed result and read the JSON body for a request
 * id or a status. Any exception from a helper, including cancellation, is logged and returned as
 * Failed. A later check must pass the request id from a send as its TransactionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;

namespace melroNix.Tfa.Methods.Infrastructure.Sms;

public sealed class VonageSmsGateway : ISmsOtpGateway
{
    /// <summary>
    /// The V1 endpoints take the form-encoded key and secret in the body. V2 uses a bearer token,
    /// and its check URL appends the request id.
    /// </summary>
    private const string VonageVerifyV1Url = "https://api.nexmo.com/verify/json";
    private const string VonageVerifyV1CheckUrl = "https://api.nexmo.com/verify/check/json";
    private const string VonageVerifyV2Url = "https://api.nexmo.com/v2/verify";

    private readonly ITfaHttpClient _httpClient;
    private readonly ITfaLogger _logger;

    public VonageSmsGateway(ITfaHttpClient httpClient, ITfaLogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<TfaOperationResult> SendAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
    {
        var sms = settings.Sms;
        if (!IsConfigured(sms))
        {
            return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "Vonage SMS gateway is not configured.");
        }

        if (string.IsNullOrWhiteSpace(context.Phone))
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Phone number is required.");
        }

        // A leading plus is stripped, so "+441234567890" is sent as "441234567890"; the number is
        // otherwise used as given.
        var phone = context.Phone.TrimStart('+');

        try
        {
            // Any value other than V1 takes the V2 path.
            return sms.VonageVersion == VonageApiVersion.V1
                ? await SendV1Async(phone, sms, cancellationToken).ConfigureAwait(false)
                : await SendV2Async(phone, sms, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Vonage SMS send failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send SMS OTP via Vonage.");
        }
    }

    public async Task<TfaOperationResult> VerifyAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
    {
        var sms = settings.Sms;
        if (!IsConfigured(sms))
        {
            return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "Vonage SMS gateway is not configured.");
        }

        // Unlike the Twilio gateway, there is no phone fallback here: the request id from
        // SendAsync is required.
        if (string.IsNullOrWhiteSpace(context.TransactionId) || string.IsNullOrWhiteSpace(context.Code))
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Request id and code are required.");
        }

        try
        {
            return sms.VonageVersion == VonageApiVersion.V1
                ? await VerifyV1Async(context.TransactionId!, context.Code!, sms, cancellationToken).ConfigureAwait(false)
                : await VerifyV2Async(context.TransactionId!, context.Code!, sms, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError("Vonage SMS verify failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to verify SMS OTP via Vonage.");
        }
    }

    private async Task<TfaOperationResult> SendV1Async(string phone, SmsGatewaySettings sms, CancellationToken cancellationToken)
    {
        // Credentials travel in the form body together with the number and brand, all encoded by
        // ToFormUrlEncoded.
        var payload = new Dictionary<string, string>
        {
            ["api_key"] = sms.VonageApiKey,
            ["api_secret"] = sms.VonageApiSecret,
            ["number"] = phone,
            ["brand"] = sms.VonageBrandName
        };

        var response = await _httpClient.SendAsync(new TfaHttpRequest
        {
            Method = "POST",
            Url = VonageVerifyV1Url,
            Body = ToFormUrlEncoded(payload),
            ContentType = "application/x-www-form-urlencoded"
        }, cancellationToken).ConfigureAwait(false);

        // A non-success HTTP status gives Failed with the status code in the message, before the
        // body is read.
        if (!response.IsSuccessStatusCode)
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
        }

        // A blank body is parsed as an empty object, so it reaches the failure branch with the
        // default message.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body);
        var root = doc.RootElement;
        var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;

        // The code treats the string status "0" as success. The request id, or an empty string if
        // it is absent, becomes the transaction id.
        if (status == "0")
        {
            var requestId = root.TryGetProperty("request_id", out var idEl) ? idEl.GetString() : string.Empty;
            return TfaOperationResult.Ok(transactionId: requestId);
        }

        // Uses error_text when present, otherwise a fixed message; an error_text of JSON null also
        // gets the fixed message.
        var error = root.TryGetProperty("error_text", out var errorEl) ? errorEl.GetString() : "Vonage send failed.";
        return TfaOperationResult.Fail(TfaResultStatus.Failed, error ?? "Vonage send failed.");
    }

    private async Task<TfaOperationResult> SendV2Async(string phone, SmsGatewaySettings sms, CancellationToken cancellationToken)
    {
        // Serialises to {"brand":...,"workflow":[{"channel":"sms","to":phone}]}, which is a single
        // SMS step.
        var body = JsonSerializer.Serialize(new
        {
            brand = sms.VonageBrandName,
            workflow = new[]
            {
                new { channel = "sms", to = phone }
            }
        });

        // Headers is filled through a collection initializer, so the Authorization entry is added
        // to the request's own header dictionary.
        var response = await _httpClient.SendAsync(new TfaHttpRequest
        {
            Method = "POST",
            Url = VonageVerifyV2Url,
            Body = body,
            Headers =
            {
                ["Authorization"] = $"Bearer {sms.VonageBearerToken}"
            }
        }, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body);
        var root = doc.RootElement;

        // Any request_id property means success. Otherwise detail, if present, becomes the error
        // text.
        if (root.TryGetProperty("request_id", out var requestIdEl))
        {
            return TfaOperationResult.Ok(transactionId: requestIdEl.GetString());
        }

        var detail = root.TryGetProperty("detail", out var detailEl) ? detailEl.GetString() : "Vonage send failed.";
        return TfaOperationResult.Fail(TfaResultStatus.Failed, detail ?? "Vonage send failed.");
    }

    private async Task<TfaOperationResult> VerifyV1Async(string requestId, string code, SmsGatewaySettings sms, CancellationToken cancellationToken)
    {
        var payload = new Dictionary<string, string>
        {
            ["api_key"] = sms.VonageApiKey,
            ["api_secret"] = sms.VonageApiSecret,
            ["request_id"] = requestId,
            ["code"] = code
        };

        var response = await _httpClient.SendAsync(new TfaHttpRequest
        {
            Method = "POST",
            Url = VonageVerifyV1CheckUrl,
            Body = ToFormUrlEncoded(payload),
            ContentType = "application/x-www-form-urlencoded"
        }, cancellationToken).ConfigureAwait(false);

        // A non-success HTTP status is reported as Failed rather than InvalidCode, which keeps
        // transport errors apart from wrong codes.
        if (!response.IsSuccessStatusCode)
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
        }

        // A blank body reads as having no status, and therefore ends as InvalidCode.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body);
        var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;

        // Only status "0" passes; any other or missing status is reported as InvalidCode.
        return status == "0"
            ? TfaOperationResult.Ok()
            : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
    }

    private async Task<TfaOperationResult> VerifyV2Async(string requestId, string code, SmsGatewaySettings sms, CancellationToken cancellationToken)
    {
        // Serialises to {"code":"..."}.
        var body = JsonSerializer.Serialize(new { code });

        // The request id goes into the URL path, and the V2 check posts only the code.
        var response = await _httpClient.SendAsync(new TfaHttpRequest
        {
            Method = "POST",
            Url = $"{VonageVerifyV2Url}/{requestId}",
            Body = body,
            Headers =
            {
                ["Authorization"] = $"Bearer {sms.VonageBearerToken}"
            }
        }, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, $"Gateway returned HTTP {response.StatusCode}.");
        }

        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body) ? "{}" : response.Body);
        var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;

        // Success is status "completed", ignoring case; anything else becomes InvalidCode.
        return string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase)
            ? TfaOperationResult.Ok()
            : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
    }

    /// <summary>
    /// V1 needs the key and secret, and every other version needs only the bearer token, matching
    /// the branch the public methods take.
    /// </summary>
    private static bool IsConfigured(SmsGatewaySettings sms)
    {
        if (sms.VonageVersion == VonageApiVersion.V1)
        {
            return !string.IsNullOrWhiteSpace(sms.VonageApiKey)
                   && !string.IsNullOrWhiteSpace(sms.VonageApiSecret);
        }

        return !string.IsNullOrWhiteSpace(sms.VonageBearerToken);
    }

    /// <summary>
    /// Joins URL-encoded key=value pairs with "&amp;" in the dictionary's enumeration order.
    /// </summary>
    private static string ToFormUrlEncoded(IDictionary<string, string> values)
    {
        return string.Join("&", values.Select(kvp =>
            $"{WebUtility.UrlEncode(kvp.Key)}={WebUtility.UrlEncode(kvp.Value)}"));
    }
}
