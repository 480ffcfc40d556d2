using melroNix.Kentico.MFA.Domain;

namespace melroNix.Kentico.MFA.Application.Dto
{
    /// <summary>
    /// What the invokeMFA handler does with the current request.
    /// </summary>
    public enum TfaInvocationAction
    {
        NoAction,
        RedirectConfigure,
        RedirectValidate,
        RedirectError,
        RedirectCleanUrl
    }

    /// <summary>
    /// Outcome of the Kentico login evaluation. The default, None, lets the sign-in finish without
    /// a second step.
    /// </summary>
    public enum KenticoLoginAction
    {
        None,
        BeginMfaFlow,
        LicenseFailure
    }

    public sealed class TfaInvocationResult
    {
        public TfaInvocationAction Action { get; set; }
        public string ErrorCode { get; set; }
        public bool RequiresSignOut { get; set; }

        public static TfaInvocationResult NoAction()
            => new TfaInvocationResult { Action = TfaInvocationAction.NoAction };

        public static TfaInvocationResult Configure()
            => new TfaInvocationResult { Action = TfaInvocationAction.RedirectConfigure };

        public static TfaInvocationResult Validate()
            => new TfaInvocationResult { Action = TfaInvocationAction.RedirectValidate };

        public static TfaInvocationResult Error(string errorCode, bool requiresSignOut)
            => new TfaInvocationResult { Action = TfaInvocationAction.RedirectError, ErrorCode = errorCode, RequiresSignOut = requiresSignOut };
    }

    /// <summary>
    /// QR code and manual key for an authenticator app. Message is set only when setup fails.
    /// </summary>
    public sealed class AuthenticatorSetupViewModel
    {
        public string Secret { get; set; }
        public string QrCodeImageUrl { get; set; }
        public string ManualEntryKey { get; set; }
        public string Message { get; set; }
    }

    public sealed class TfaValidateRequest
    {
        public TfaValidationFlow Flow { get; set; }
        public string MethodKey { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Email is the destination of "OTP over Email"; Phone that of every other method.
    /// </summary>
    public sealed class TfaSendOtpRequest
    {
        public TfaValidationFlow Flow { get; set; }
        public string MethodKey { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// TransactionId is the one the send step returned.
    /// </summary>
    public sealed class TfaValidateOtpRequest
    {
        public TfaValidationFlow Flow { get; set; }
        public string MethodKey { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Code { get; set; }
        public string TransactionId { get; set; }
    }

    /// <summary>
    /// RedirectUrl is where a verified sign-in goes next; it is null for the other flows.
    /// </summary>
    public sealed class TfaValidationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string RedirectUrl { get; set; }

        public static TfaValidationResult Ok(string message, string redirectUrl)
            => new TfaValidationResult { Success = true, Message = message, RedirectUrl = redirectUrl };

        public static TfaValidationResult Fail(string message)
            => new TfaValidationResult { Success = false, Message = message };
    }

    public sealed class TfaSendOtpResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string TransactionId { get; set; }

        public static TfaSendOtpResult Ok(string message, string transactionId)
            => new TfaSendOtpResult { Success = true, Message = message, TransactionId = transactionId };

        public static TfaSendOtpResult Fail(string message)
            => new TfaSendOtpResult { Success = false, Message = message };
    }

    /// <summary>
    /// Where a verified sign-in is sent, and the session keys that hold the pending user.
    /// </summary>
    public sealed class TfaSiteIntegrationSettings
    {
        public string PostMfaEndpoint { get; set; }
        public string PendingUserIdKey { get; set; }
        public string PendingUserNameKey { get; set; }
        public string PendingUserEmailKey { get; set; }
        public string PendingUserPhoneKey { get; set; }
    }
}
