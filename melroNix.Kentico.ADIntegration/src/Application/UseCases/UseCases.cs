/*
 * Declares the admin-facing use cases: login, trial registration, licence activation by key or
 * from file content, and contact queries. Each one returns an MOResult asynchronously and takes an
 * optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Application.UseCases
{
    public interface IAdminLoginUseCase
    {
        Task<MOResult> ExecuteAsync(string email, string password, CancellationToken cancellationToken = default);
    }

    public interface IRegisterTrialAdminUseCase
    {
        /// <summary>
        /// phoneNumber is optional and defaults to an empty string, not null.
        /// </summary>
        Task<MOResult> ExecuteAsync(string email, string password, string phoneNumber = "", CancellationToken cancellationToken = default);
    }

    public interface IActivateLicenseUseCase
    {
        Task<MOResult> ExecuteAsync(string licenseKey, CancellationToken cancellationToken = default);
        Task<MOResult> ExecuteFromFileAsync(string fileContent, CancellationToken cancellationToken = default);
    }

    public interface ISubmitContactQueryUseCase
    {
        Task<MOResult> ExecuteAsync(ContactUsQueryRequest request, CancellationToken cancellationToken = default);
    }
}
