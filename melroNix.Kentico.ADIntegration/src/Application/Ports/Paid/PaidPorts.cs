/*
 * Declares the paid edition's ports: the maker API, a licence activation channel, offline
 * activation from a licence file, the maintenance service, and the orchestrator that the scheduled
 * cycles call. The orchestrator is built on the API and the maintenance service. It calls
 * FetchLicenseDetailsAsync and ProcessLicenseNotificationEmailsAsync in that order, and uses
 * CheckPluginUpdateAsync and SendAdminEmailAsync for update notices. Most calls are asynchronous
 * and take an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Application.Ports.Paid
{
    /// <summary>
    /// The maker's customer, licence, notification and support API. Methods returning a string
    /// return the raw response body, or null on failure.
    /// </summary>
    public interface IPaidMelroNixApi
    {
        Task<CustomerKeyResult> GetCustomerKeyAsync(string email, string password, CancellationToken cancellationToken = default);
        Task<string> CheckCustomerLicenseAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// isActiveCheck defaults to false, and the domain is passed alongside the key on every
        /// call.
        /// </summary>
        Task<string> VerifyLicenseCodeAsync(string licenseKey, string domain, bool isActiveCheck = false, CancellationToken cancellationToken = default);
        Task<string> CheckPluginUpdateAsync(CancellationToken cancellationToken = default);
        Task<bool> DeactivateLicenseAsync(string licenseCode, string domain, CancellationToken cancellationToken = default);
        Task<bool> SendAdminEmailAsync(string subject, string bodyContent, CancellationToken cancellationToken = default);
        Task<MOResult> SubmitSupportQueryAsync(string name, string email, string formattedQuery, string company, CancellationToken cancellationToken = default);
    }

    public interface ILicenseActivationChannel
    {
        Task<MOResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    }

    public interface IPaidOfflineLicenseService
    {
        /// <summary>
        /// Synchronous, unlike the other ports here: it works only on the file content passed in
        /// and takes no token.
        /// </summary>
        MOResult ActivateFromLicenseFile(string encryptedFileContent);
    }

    public interface IPluginMaintenanceService
    {
        Task<MOResult> FetchLicenseDetailsAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns only a Task; the orchestrator ignores the outcome of both maintenance calls,
        /// except for an exception, which it logs.
        /// </summary>
        Task ProcessLicenseNotificationEmailsAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The periodic licence and update cycles the scheduler's jobs run.
    /// </summary>
    public interface IPaidMaintenanceOrchestrator
    {
        Task RunLicenseCycleAsync(CancellationToken cancellationToken = default);
        Task RunUpdateCycleAsync(CancellationToken cancellationToken = default);
    }
}
