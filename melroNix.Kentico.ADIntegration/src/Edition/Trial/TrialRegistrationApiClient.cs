/*
 * Talks to the trial-edition web service through the shared HTTP client service. Support queries
 * are posted as JSON, with a 15-second limit, to the URL stored in the "TrialQueryUrl" setting,
 * and the reply body is searched for "Success". Registration replies are classified by keyword. A
 * reply saying the customer already exists stores a trial license, built from its expiry, under
 * "sml_lk".
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Trial;
using melroNix.Kentico.ADIntegration.Infrastructure.Security;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Trial
{
    public sealed partial class TrialRegistrationApiClient : ITrialRegistrationApi
    {
        private readonly IHttpClientService _httpClient;
        private readonly ISettingsRepository _repository;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Used both to build outgoing JSON and to read registration replies into a string
        /// dictionary.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public TrialRegistrationApiClient(
            IHttpClientService httpClient,
            ISettingsRepository repository,
            IConfigCryptoService crypto,
            IPluginLogger logger)
        {
            _httpClient = httpClient;
            _repository = repository;
            _crypto = crypto;
            _logger = logger;
        }

        public async Task<MOResult> SubmitSupportQueryAsync(string name, string email, string formattedQuery, CancellationToken cancellationToken = default)
        {
            // The linked source is cancelled either by the caller's token or after 15 seconds, and
            // is disposed when the call ends.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));

                try
                {
                    // The anonymous type supplies the JSON field names. Null inputs become empty
                    // strings, and PhoneNumber is always empty.
                    string payload = _serializer.Serialize(new
                    {
                        Name = name ?? string.Empty,
                        Email = email ?? string.Empty,
                        PhoneNumber = string.Empty,
                        Query = formattedQuery ?? string.Empty
                    });

                    string queryUrl = _repository.Get("TrialQueryUrl");
                    _logger.LogDebug($"Trial API request [SubmitSupportQuery]: POST {queryUrl} payload={payload}");

                    var request = new HttpRequestMessage(HttpMethod.Post, queryUrl)
                    {
                        Content = new StringContent(
                        payload,
                        Encoding.UTF8,
                        "application/json")
                    };
                    request.Headers.Add("X-API-KEY", "YOUR_SUPPORT_QUERY_API_KEY");

                    HttpResponseMessage response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
                    // A non-success status throws HttpRequestException, which the second catch
                    // below handles.
                    response.EnsureSuccessStatusCode();
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _logger.LogDebug($"Trial API response [SubmitSupportQuery]: {body ?? string.Empty}");

                    // Any case-insensitive occurrence counts, so a body such as
                    // {"status":"SUCCESS"} is accepted, while an empty body is a failure.
                    if (!string.IsNullOrEmpty(body) && body.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return MOResult.Ok("Success");
                    }

                    return MOResult.Fail("Unable to submit your query. Please try again.");
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    // The linked token is cancelled in both cases, so a cancellation requested by
                    // the caller is also reported here as a timeout. A TaskCanceledException while
                    // the token is still live falls through to the general handler.
                    _logger.LogWarning("Trial support query request timed out.");
                    return MOResult.Fail("Request timed out. Please try again.");
                }
                catch (HttpRequestException ex)
                {
                    _logger.LogError("Trial support query HTTP request failed.", ex);
                    return MOResult.Fail("Unable to submit your query. Please check your connection and try again.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Trial support query failed.", ex);
                    return MOResult.Fail("Unable to submit your query. Please try again.");
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first keyword found decides, so a body containing
        /// both "CustomerAlreadyExists" and "Success" counts as an existing customer. Every match
        /// ignores case and needs only a substring, so "New" matches any body containing "new". The
        /// body must not be null, and a body that matches nothing becomes the failure message
        /// unchanged.
        /// </summary>
        internal MOResult ParseRegistrationResponse(string body)
        {
            if (body.IndexOf("CustomerAlreadyExists", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The reply is read as a flat string-to-string JSON object. The license is stored
                // only when an "expiry" entry exists, but the result is success either way.
                var data = _serializer.Deserialize<Dictionary<string, string>>(body);
                if (data != null && data.ContainsKey("expiry"))
                {
                    _repository.Set("sml_lk", LicenseKeyHelper.EncryptTrial(_crypto, data["expiry"]));
                }
                return MOResult.Ok("CustomerAlreadyExists");
            }

            if (body.IndexOf("AccountBlocked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MOResult.Fail("CustomerAccountBlocked");
            }

            if (body.IndexOf("PasswordNotMatched", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MOResult.Fail("PasswordNotMatched");
            }

            if (body.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MOResult.Ok("Success");
            }

            return MOResult.Fail(body);
        }
    }
}
