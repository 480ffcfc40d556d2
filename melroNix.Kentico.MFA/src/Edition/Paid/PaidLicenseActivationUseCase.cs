/*
 * Activates a paid license either online from a key or from uploaded license file content. Online
 * activation requires a connection and tries each ILicenseActivationChannel in order until one
 * succeeds. File activation hands the content straight to the offline license service. Both paths
 * log exceptions and report them as failed results rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid
{
    /// <summary>Paid license activation: online key verification or offline license file.</summary>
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
                // The connection check runs first, so no channel is called while offline.
                if (!PluginUtils.HasInternetConnection())
                {
                    return MOResult.Fail("Internet connection is required to activate license online.");
                }

                // Channels run one after another, and the first successful result is returned
                // without calling later ones. A failing channel's own message is discarded, so
                // when all fail the caller sees only the generic message below.
                foreach (var channel in _channels)
                {
                    var activation = await channel.ActivateAsync(licenseKey, cancellationToken).ConfigureAwait(false);
                    if (activation.Success)
                    {
                        return activation;
                    }
                }

                return MOResult.Fail("Unable to activate license.");
            }
            catch (Exception exception)
            {
                _logger.LogError("Paid license activation failed.", exception);
                return MOResult.Fail("Unable to activate license.");
            }
        }

        public Task<MOResult> ExecuteFromFileAsync(string fileContent, CancellationToken cancellationToken = default)
        {
            try
            {
                // The service call is synchronous, so its exceptions are caught here directly; the
                // cancellation token is not used.
                return Task.FromResult(_offlineLicenseService.ActivateFromLicenseFile(fileContent));
            }
            catch (Exception exception)
            {
                _logger.LogError("Paid license file activation failed.", exception);
                return Task.FromResult(MOResult.Fail("Unable to activate license from file."));
            }
        }
    }
}
