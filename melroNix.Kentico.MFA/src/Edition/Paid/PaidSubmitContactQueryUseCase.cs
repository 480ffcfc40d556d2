/*
 * Sends a contact query from the paid edition to the paid API. The request is checked first; then
 * name, email and message are trimmed, the message is formatted with the plugin name and version,
 * and the site's base URL is sent along. Every exception is logged and turned into a generic
 * failure, so callers always get an MOResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid
{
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

        public async Task<MOResult> ExecuteAsync(
            ContactUsQueryRequest request,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // A null request or a blank name, email or message fails at once without calling
                // the API; whitespace-only values count as blank.
                if (request == null
                    || string.IsNullOrWhiteSpace(request.Name)
                    || string.IsNullOrWhiteSpace(request.Email)
                    || string.IsNullOrWhiteSpace(request.Message))
                {
                    return MOResult.Fail("Please fill in name, email, and message.");
                }

                // Only the trimmed message goes into the query, together with the plugin name
                // and version.
                var formattedQuery = PluginUtils.FormatSupportQuery(_profile.PluginName, _profile.PluginVersion, request.Message.Trim());
                return await _api.SubmitSupportQueryAsync(
                    request.Name.Trim(),
                    request.Email.Trim(),
                    formattedQuery,
                    PluginUtils.GetBaseUrl(),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Cancellation also lands here as OperationCanceledException and gets the same
                // generic failure.
                _logger.LogError("Paid contact query submission failed.", ex);
                return MOResult.Fail("Unable to submit your query. Please try again.");
            }
        }
    }
}
