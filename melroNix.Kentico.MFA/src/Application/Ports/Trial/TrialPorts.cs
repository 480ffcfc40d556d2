using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Domain.Results;

namespace melroNix.Kentico.MFA.Application.Ports.Trial
{
    /// <summary>
    /// The maker's trial registration, support query and OTP API.
    /// </summary>
    public interface ITrialRegistrationApi
    {
        Task<MOResult> RegisterCustomerAsync(TrialRegistrationRequest request, CancellationToken cancellationToken = default);
        Task<MOResult> SubmitSupportQueryAsync(string name, string email, string formattedQuery, CancellationToken cancellationToken = default);
        Task<TrialOtpSendResult> SendOtpAsync(string emailOrPhone, string authType, CancellationToken cancellationToken = default);
        Task<MOResult> VerifyOtpAsync(string transactionId, string token, CancellationToken cancellationToken = default);
    }

    public interface ITrialLicenseService
    {
        /// <summary>
        /// Returns the encrypted trial key handed to the admin, storing a pending licence first if
        /// none is stored.
        /// </summary>
        string PrepareRegistrationLicense();

        /// <summary>
        /// Activates the stored trial licence when the key carries its expiry.
        /// </summary>
        MOResult ActivateWithKey(string licenseKey);

        /// <summary>
        /// True while the stored trial licence is prepared but not yet activated.
        /// </summary>
        bool ShouldShowDownloadKey();
    }
}
