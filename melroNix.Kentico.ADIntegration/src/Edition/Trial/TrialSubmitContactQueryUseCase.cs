/*
 * Validates a contact-us form and forwards it as a support query through the trial registration
 * API. The message is first wrapped by PluginUtils.FormatSupportQuery together with the plugin's
 * name and version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Trial
{
    public sealed class TrialSubmitContactQueryUseCase : ISubmitContactQueryUseCase
    {
        private readonly ITrialRegistrationApi _registrationApi;
        private readonly IPluginProfile _profile;
        private readonly IPluginLogger _logger;

        public TrialSubmitContactQueryUseCase(ITrialRegistrationApi registrationApi, IPluginProfile profile, IPluginLogger logger)
        {
            _registrationApi = registrationApi;
            _profile = profile;
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(ContactUsQueryRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                // A null request, or a name, email or message that is empty or only whitespace, is
                // rejected before any network call.
                if (request == null || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Email)
                    || string.IsNullOrWhiteSpace(request.Message))
                {
                    return MOResult.Fail("Please fill in name, email, and message.");
                }

                // Fields are trimmed before sending, so "  Jo  " goes out as "Jo".
                string formattedQuery = PluginUtils.FormatSupportQuery(_profile.PluginName, _profile.PluginVersion, request.Message.Trim());
                return await _registrationApi.SubmitSupportQueryAsync(request.Name.Trim(), request.Email.Trim(), formattedQuery, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failed results from the API call are returned as they are; this catch handles
                // only exceptions that are thrown, logging them and returning a generic failure.
                _logger.LogError("Trial contact query submission failed.", ex);
                return MOResult.Fail("Unable to submit your query. Please try again.");
            }
        }
    }
}
