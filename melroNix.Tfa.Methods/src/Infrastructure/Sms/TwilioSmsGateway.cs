/*
 * Sends and checks SMS codes through Twilio Verify, which creates and holds the code itself. Both
 * methods first require the account SID, auth token and service ID, then their own inputs. Each
 * call builds a fresh REST client from those credentials. Send reports the phone number as the
 * transaction id, and Verify later uses it as the check target. Cancellation exceptions pass
 * through, while other exceptions are logged and returned as failed results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;
using melroNix.Tfa.Methods.Contracts.Results;
using Twilio;
using Twilio.Clients;
using Twilio.Exceptions;
using Twilio.Rest.Verify.V2.Service;

namespace melroNix.Tfa.Methods.Infrastructure.Sms;

public sealed class TwilioSmsGateway : ISmsOtpGateway
{
    private readonly ITfaLogger _logger;

    public TwilioSmsGateway(ITfaLogger logger)
    {
        _logger = logger;
    }

    public async Task<TfaOperationResult> SendAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
    {
        var sms = settings.Sms;
        if (!IsConfigured(sms))
        {
            return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "Twilio SMS gateway is not configured.");
        }

        if (string.IsNullOrWhiteSpace(context.Phone))
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Phone number is required.");
        }

        // Cancellation is checked only here, before the request starts.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var client = new TwilioRestClient(sms.TwilioAccountSid, sms.TwilioAuthToken);

            // Create a verification on the Verify service.
            await VerificationResource.CreateAsync(
                pathServiceSid: sms.TwilioSmsServiceId,
                to: context.Phone,
                channel: "sms",
                client: client).ConfigureAwait(false);

            // The phone doubles as the transaction id so VerifyAsync can address the verification
            // by the same number.
            return TfaOperationResult.Ok(transactionId: context.Phone, phone: context.Phone);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch so that cancellation is not reported as a send
            // failure.
            throw;
        }
        catch (ApiException ex)
        {
            _logger.LogError("Twilio SMS send failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send SMS OTP via Twilio.");
        }
        catch (Exception ex)
        {
            _logger.LogError("Twilio SMS send failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to send SMS OTP via Twilio.");
        }
    }

    public async Task<TfaOperationResult> VerifyAsync(TfaContext context, TfaSettings settings, CancellationToken cancellationToken = default)
    {
        var sms = settings.Sms;
        if (!IsConfigured(sms))
        {
            return TfaOperationResult.Fail(TfaResultStatus.GatewayNotConfigured, "Twilio SMS gateway is not configured.");
        }

        // Prefers the transaction id returned by SendAsync and falls back to the phone; if both
        // are blank, the request is refused.
        var verificationTo = !string.IsNullOrWhiteSpace(context.TransactionId) ? context.TransactionId! : context.Phone;
        if (string.IsNullOrWhiteSpace(verificationTo) || string.IsNullOrWhiteSpace(context.Code))
        {
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Phone and code are required.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var client = new TwilioRestClient(sms.TwilioAccountSid, sms.TwilioAuthToken);
            var check = await VerificationCheckResource.CreateAsync(
                pathServiceSid: sms.TwilioSmsServiceId,
                code: context.Code!,
                to: verificationTo,
                client: client).ConfigureAwait(false);

            // Only the status "approved" counts as success, ignoring case; any other status
            // becomes InvalidCode.
            var approved = string.Equals(check.Status, "approved", StringComparison.OrdinalIgnoreCase);
            return approved
                ? TfaOperationResult.Ok()
                : TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException ex)
        {
            // An API error during a check is reported as a bad or expired code, not as a gateway
            // failure.
            _logger.LogError("Twilio SMS verify failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.InvalidCode, "Invalid or expired OTP.");
        }
        catch (Exception ex)
        {
            _logger.LogError("Twilio SMS verify failed.", ex);
            return TfaOperationResult.Fail(TfaResultStatus.Failed, "Failed to verify SMS OTP via Twilio.");
        }
    }

    /// <summary>
    /// All three values must be non-blank, and both public methods call this before doing anything
    /// else.
    /// </summary>
    private static bool IsConfigured(SmsGatewaySettings sms)
    {
        return !string.IsNullOrWhiteSpace(sms.TwilioAccountSid)
               && !string.IsNullOrWhiteSpace(sms.TwilioAuthToken)
               && !string.IsNullOrWhiteSpace(sms.TwilioSmsServiceId);
    }
}
