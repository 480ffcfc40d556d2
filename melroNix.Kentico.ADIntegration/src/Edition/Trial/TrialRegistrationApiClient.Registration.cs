/*
 * Posts a trial registration request as JSON to the URL held in the "TrialRegistrationUrl"
 * setting, with an X-API-KEY header, and passes the reply body to ParseRegistrationResponse. The
 * call gets at most 15 seconds, in addition to honouring the caller's token. Transport failures
 * neither throw nor fail the result. They return a successful MOResult whose message is "Timeout"
 * or "Error", so callers must read the message to tell them from a parsed reply.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Trial
{
    public sealed partial class TrialRegistrationApiClient
    {
        private static readonly string ApiKey = "YOUR_API_KEY";

        public async Task<MOResult> RegisterCustomerAsync(
            TrialRegistrationRequest request,
            CancellationToken cancellationToken = default)
        {
            // The linked source cancels when either the caller's token fires or the 15-second
            // limit passes; disposing it at the end releases its timer.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    var url = _repository.Get("TrialRegistrationUrl");
                    _logger.LogDebug("Trial API request [RegisterCustomer]: POST " + url);
                    using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        message.Content = new StringContent(
                            _serializer.Serialize(request),
                            Encoding.UTF8,
                            "application/json");
                        message.Headers.Add("X-API-KEY", ApiKey);

                        using (var response = await _httpClient.SendAsync(message, cts.Token).ConfigureAwait(false))
                        {
                            // A non-2xx status throws HttpRequestException here, which the
                            // unfiltered HTTP catch below turns into "Error".
                            response.EnsureSuccessStatusCode();
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _logger.LogDebug("Trial API response [RegisterCustomer]: " + (body ?? string.Empty));
                            return ParseRegistrationResponse(body);
                        }
                    }
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    // The filter matches both the 15-second timeout and a caller cancel, because
                    // the linked token is cancelled in both cases, so both report "Timeout". A
                    // TaskCanceledException not caused by this token falls through to the last
                    // catch.
                    _logger.LogWarning("Trial registration request timed out.");
                    return MOResult.Ok("Timeout");
                }
                catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException socketEx
                    && socketEx.SocketErrorCode == SocketError.TimedOut)
                {
                    // A socket-level timeout wrapped in HttpRequestException is also reported as
                    // "Timeout". This filtered catch must stay before the plain
                    // HttpRequestException catch, or that catch would take the timeout.
                    _logger.LogWarning("Trial registration request timed out.");
                    return MOResult.Ok("Timeout");
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError("Trial registration HTTP request failed.", httpEx);
                    return MOResult.Ok("Error");
                }
                catch (Exception ex)
                {
                    // Any other exception, for example from serialising the request or from
                    // parsing the reply, is logged and reported as "Error".
                    _logger.LogError("Trial registration failed.", ex);
                    return MOResult.Ok("Error");
                }
            }
        }
    }
}
