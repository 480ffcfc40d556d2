using System.Threading.Tasks;
using System.Web;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Entities;

namespace melroNix.Kentico.MFA.Application.Ports
{
    /// <summary>
    /// The MOTFASettings row of a site.
    /// </summary>
    public interface IMotfaSettingsRepository
    {
        MOTFASettings Get(int siteId);
        void Update(MOTFASettings settings);
        void EnsureSiteRow(int siteId);
    }

    public interface IMotfaUserRepository
    {
        MOTFAUser GetByID(int siteId, int userId);
        MOTFAUser GetByUserName(int siteId, string userName);

        /// <summary>
        /// Saves the user, inserting one that is not stored yet.
        /// </summary>
        void Update(MOTFAUser user);
    }

    /// <summary>
    /// Whether two-factor sign-in applies to users and to admins of a site.
    /// </summary>
    public interface ITfaPolicyService
    {
        bool IsTfaEnabled(int siteId);
        bool IsTfaEnabledForAdmins(int siteId);
    }

    public interface ITfaAdminSettingsService
    {
        void SetGlobalTfaEnabled(int siteId, bool enabled);
        void SetAdminTfaEnabled(int siteId, bool enabled);
        TfaSiteIntegrationSettings GetSiteIntegrationSettings(int siteId);
        TfaValidationResult UpdateSiteIntegrationSettings(int siteId, TfaSiteIntegrationSettings integration);
    }

    /// <summary>
    /// Method setup, OTP delivery and code checks, for the dashboard and the sign-in pages.
    /// </summary>
    public interface ITfaService : ITfaPolicyService, ITfaAdminSettingsService
    {
        void EnsureSiteSettings(int siteId);
        AuthenticatorSetupViewModel BeginAuthenticatorSetup(TfaValidationFlow flow);
        Task<TfaValidationResult> ValidateTotpAsync(TfaValidateRequest request);
        Task<TfaSendOtpResult> SendOtpAsync(TfaSendOtpRequest request);
        Task<TfaValidationResult> ValidateOtpAsync(TfaValidateOtpRequest request);
        void SetMethodEnabled(string methodKey, bool enabled);
        bool IsMethodConfigured(string methodKey);
        bool IsMethodEnabled(string methodKey);
    }

    public interface ITfaRateLimiter
    {
        bool TryAcquire(string bucketKey, int maxAttempts, int windowSeconds);
        void Reset(string bucketKey);
    }

    public interface ITfaInvocationEvaluator
    {
        TfaInvocationResult Evaluate(HttpContext context);
    }

    public interface IKenticoLoginEvaluator
    {
        KenticoLoginEvaluation Evaluate(KenticoLoginContext loginContext, HttpContext context);
    }

    public interface IKenticoLoginFlowService
    {
        void ExecuteLicenseFailure(HttpContext context);
        void ExecuteBeginMfaFlow(HttpContext context, KenticoLoginEvaluation evaluation);
        bool TryCompleteKenticoLogin(HttpContext context);
    }

    /// <summary>
    /// Sign-out and sign-in on the host platform (Kentico).
    /// </summary>
    public interface IPlatformAuthService
    {
        void SignOut(HttpContext context);
        void CompleteLogin(HttpContext context, string userName, string returnUrl);
    }
}
