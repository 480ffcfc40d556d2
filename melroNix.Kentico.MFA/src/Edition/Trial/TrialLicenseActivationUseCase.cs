/*
 * Activates a trial license by passing the entered key to ITrialLicenseService.ActivateWithKey and
 * wrapping its synchronous result in a completed Task. A successful activation is logged, and a
 * failed result is returned unchanged. Any exception is logged and replaced by a generic failure.
 * Key-file activation takes the same path, with the file's whole text used as the key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;

namespace melroNix.Kentico.MFA.Edition.Trial
{
    public sealed class TrialLicenseActivationUseCase : IActivateLicenseUseCase
    {
        private readonly ITrialLicenseService _licenseService;
        private readonly IPluginLogger _logger;

        public TrialLicenseActivationUseCase(
            ITrialLicenseService licenseService,
            IPluginLogger logger)
        {
            _licenseService = licenseService;
            _logger = logger;
        }

        public Task<MOResult> ExecuteAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            // Anything ActivateWithKey throws ends here, including errors from reading or writing
            // settings, so callers always get a result and never an exception.
            try
            {
                var result = _licenseService.ActivateWithKey(licenseKey);
                if (result.Success)
                {
                    _logger.LogInformation("Trial license activated.");
                }

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logger.LogError("Trial license activation failed.", ex);
                return Task.FromResult(MOResult.Fail("Unable to activate license."));
            }
        }

        public Task<MOResult> ExecuteFromFileAsync(string fileContent, CancellationToken cancellationToken = default)
        {
            return ExecuteAsync(fileContent, cancellationToken);
        }
    }
}
