/*
 * Sends a support query through the paid remote API. It rejects requests with a blank name, email
 * or message, formats the message with the plugin's name and version, and submits it with the
 * trimmed name and email and this site's base URL.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>Paid-only support query submission (<see cref="ISubmitContactQueryUseCase"/>).</summary>
    public sealed class PaidSubmitContactQueryUseCase : ISubmitContactQueryUseCase
    {
        private readonly IPaidMelroNixApi _api;
        private readonly IPluginProfile _profile;
        private readonly IPluginLogger _logger;

        public PaidSubmitContactQueryUseCase(
            IPaidMelroNixApi api,
            IPluginProfile profile,
            IPluginLogger logger)
        {
            _api = api;
            _profile = profile;
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(ContactUsQueryRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Name)
                    || string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Message))
                {
                    return MOResult.Fail("Please fill in name, email, and message.");
                }

                var formattedQuery = PluginUtils.FormatSupportQuery(
                    _profile.PluginName,
                    _profile.PluginVersion,
                    request.Message.Trim());

                // The API's own result is returned unchanged, so success and failure messages come
                // from the remote call rather than from this class.
                return await _api.SubmitSupportQueryAsync(
                    request.Name.Trim(),
                    request.Email.Trim(),
                    formattedQuery,
                    PluginUtils.GetBaseUrl(),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception, whether from formatting, a null profile or the API call, is
                // logged and turned into a generic failure rather than thrown to the caller.
                _logger.LogError("Paid contact query submission failed.", ex);
                return MOResult.Fail("Unable to submit your query. Please try again.");
            }
        }
    }
}
