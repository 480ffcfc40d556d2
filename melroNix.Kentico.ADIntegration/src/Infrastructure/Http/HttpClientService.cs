/*
 * Sends HTTP requests through one HttpClient shared by every instance, created lazily and
 * thread-safely on first use with a 15-second timeout; the caller gets the response and disposes
 * it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Http
{
    public sealed class HttpClientService : IHttpClientService
    {
        private static readonly Lazy<HttpClient> SharedClient = new Lazy<HttpClient>(CreateClient);

        private static HttpClient CreateClient()
        {
            // Runs once at first use and sets the process-wide protocol to TLS 1.2 only, affecting
            // other ServicePointManager-based connections in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            return SharedClient.Value.SendAsync(request, cancellationToken);
        }
    }
}
