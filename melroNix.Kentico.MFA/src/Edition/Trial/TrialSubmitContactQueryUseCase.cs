/*
 * Submits a contact-us query for the trial edition. It requires a name, email and message, trims
 * them, and wraps the message with the plugin name and version through
 * PluginUtils.FormatSupportQuery. It then sends the query through
 * ITrialRegistrationApi.SubmitSupportQueryAsync. The API result is returned unchanged, and any
 * exception is logged and turned into a generic failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Trial
{
    public sealed class TrialSubmitContactQueryUseCase : ISubmitContactQueryUseCase
    {
        private readonly ITrialRegistrationApi _registrationApi;
        private readonly IPluginProfile _profile;
        private readonly IPluginLogger _logger;

        public TrialSubmitContactQueryUseCase(
            ITrialRegistrationApi registrationApi,
            IPluginProfile profile,
            IPluginLogger logger)
        {
            _registrationApi = registrationApi;
            _profile = profile;
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(
            ContactUsQueryRequest request,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // A null request is rejected here before any property is read, and fields
                // containing only whitespace count as missing.
                if (request == null
                    || string.IsNullOrWhiteSpace(request.Name)
                    || string.IsNullOrWhiteSpace(request.Email)
                    || string.IsNullOrWhiteSpace(request.Message))
                {
                    return MOResult.Fail("Please fill in name, email, and message.");
                }

                var formattedQuery = PluginUtils.FormatSupportQuery(
                    _profile.PluginName,
                    _profile.PluginVersion,
                    request.Message.Trim());

                // SubmitSupportQueryAsync turns its own errors into results. The catch below
                // therefore handles what is thrown before this call, such as by FormatSupportQuery
                // or the profile.
                return await _registrationApi.SubmitSupportQueryAsync(
                    request.Name.Trim(),
                    request.Email.Trim(),
                    formattedQuery,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("Trial contact query submission failed.", ex);
                return MOResult.Fail("Unable to submit your query. Please try again.");
            }
        }
    }
}
