/*
 * Activates a paid license in one of two ways. Online, each injected activation channel is tried
 * in order until one reports success; offline, the contents of a license file go to the offline
 * license service. Both paths turn exceptions into logged, generic failed results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    public sealed class PaidLicenseActivationUseCase : IActivateLicenseUseCase
    {
        private readonly IEnumerable<ILicenseActivationChannel> _channels;
        private readonly IPaidOfflineLicenseService _offlineLicenseService;
        private readonly IPluginLogger _logger;

        public PaidLicenseActivationUseCase(
            IEnumerable<ILicenseActivationChannel> channels,
            IPaidOfflineLicenseService offlineLicenseService,
            IPluginLogger logger)
        {
            _channels = channels ?? Enumerable.Empty<ILicenseActivationChannel>();
            _offlineLicenseService = offlineLicenseService;
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            try
            {
                // Online activation is refused up front when there is no connection. The file path
                // below has no such check.
                if (!PluginUtils.HasInternetConnection())
                {
                    return MOResult.Fail("Internet connection is required to activate license online.");
                }

                // A failed result from one channel is discarded and the next channel is tried:
                // with channels A and B, A failing and B succeeding returns B's result. An
                // exception from any channel ends the loop and skips the channels after it.
                foreach (ILicenseActivationChannel channel in _channels)
                {
                    MOResult result = await channel.ActivateAsync(licenseKey, cancellationToken).ConfigureAwait(false);
                    if (result.Success)
                    {
                        return result;
                    }
                }

                // Reached when there are no channels or all of them failed. Their individual
                // messages are not passed on.
                return MOResult.Fail("Unable to activate license.");
            }
            catch (Exception ex)
            {
                _logger.LogError("Paid license activation failed.", ex);
                return MOResult.Fail("Unable to activate license.");
            }
        }

        public Task<MOResult> ExecuteFromFileAsync(string fileContent, CancellationToken cancellationToken = default)
        {
            try
            {
                // The offline service runs synchronously on the calling thread, and its result is
                // only wrapped in a completed task.
                return Task.FromResult(_offlineLicenseService.ActivateFromLicenseFile(fileContent));
            }
            catch (Exception ex)
            {
                _logger.LogError("Paid license file activation failed.", ex);
                return Task.FromResult(MOResult.Fail("Unable to activate license from file."));
            }
        }
    }
}
