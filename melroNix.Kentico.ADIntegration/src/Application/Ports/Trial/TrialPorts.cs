using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Application.Ports.Trial
{
    /// <summary>
    /// The maker's trial registration and support query API.
    /// </summary>
    public interface ITrialRegistrationApi
    {
        Task<MOResult> RegisterCustomerAsync(TrialRegistrationRequest request, CancellationToken cancellationToken = default);
        Task<MOResult> SubmitSupportQueryAsync(string name, string email, string formattedQuery, CancellationToken cancellationToken = default);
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
