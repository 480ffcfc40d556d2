/*
 * Activates a trial license by passing the entered key, or the whole content of an uploaded file,
 * to the trial license service. Its result is wrapped in a completed task. Success is logged, and
 * exceptions are logged and reported as a generic failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Trial;

public sealed class TrialLicenseActivationUseCase : IActivateLicenseUseCase
{
    private readonly ITrialLicenseService _licenseService;
    private readonly IPluginLogger _logger;

    public TrialLicenseActivationUseCase(ITrialLicenseService licenseService, IPluginLogger logger)
    {
        _licenseService = licenseService;
        _logger = logger;
    }

    public Task<MOResult> ExecuteAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        try
        {
            // Failures returned by the service, such as a key that does not match, pass through
            // with their own message and are not logged.
            var result = _licenseService.ActivateWithKey(licenseKey);
            if (result.Success)
                _logger.LogInformation("Trial license activated.");
            return Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError("Trial license activation failed.", ex);
            return Task.FromResult(MOResult.Fail("Unable to activate license."));
        }
    }

    /// <summary>
    /// The file content is treated exactly like a typed key and is not trimmed or parsed.
    /// </summary>
    public Task<MOResult> ExecuteFromFileAsync(string fileContent, CancellationToken cancellationToken = default) =>
        ExecuteAsync(fileContent, cancellationToken);
}
