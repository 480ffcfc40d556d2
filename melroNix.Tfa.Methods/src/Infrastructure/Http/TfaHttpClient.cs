using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Exceptions;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Http
{
    /// <summary>
    /// HttpClient-backed implementation of <see cref="ITfaHttpClient"/>. Every request is validated against
    /// the effective AllowedHosts allow-list before it leaves the pipeline; a request to a disallowed host
    /// fails with <see cref="UnknownHostException"/> and is not transmitted. Keep a single instance of this
    /// class alive for the lifetime of the engine so the HttpClient connection pool is reused.
    /// </summary>
    public sealed class TfaHttpClient : ITfaHttpClient
    {
        private readonly HttpClient _httpClient;
        private readonly ITfaSettingsProvider _settingsProvider;

        public TfaHttpClient(HttpClient httpClient, ITfaSettingsProvider settingsProvider)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
        }

        public async Task<TfaHttpResponse> SendAsync(TfaHttpRequest request, CancellationToken cancellationToken = default)
        {
            // Only absolute https URLs get past this check. A relative URL or any other scheme
            // throws ArgumentException before the allow-list is consulted.
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Outbound TFA HTTP requests must use an absolute https URL.", nameof(request));
            }

            var settings = _settingsProvider.GetSettings();
            // If the provider returns null settings, a null AllowedHosts is passed to the matcher.
            // A disallowed host throws UnknownHostException and nothing is sent.
            if (!AllowedHostMatcher.IsAllowed(uri.Host, settings?.AllowedHosts))
            {
                throw new UnknownHostException(uri.Host);
            }

            using var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method), uri);
            foreach (var header in request.Headers)
            {
                // Values are copied verbatim, so signed values such as Authorization and dates are
                // not reformatted. The return value is ignored, so a header rejected on the
                // request, such as a content header, is dropped silently. Content type must come
                // through ContentType.
                httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // A null or empty body produces no content at all, so ContentType is ignored, for
            // example on GET calls.
            if (!string.IsNullOrEmpty(request.Body))
            {
                httpRequest.Content = new StringContent(request.Body, System.Text.Encoding.UTF8, request.ContentType);
                // StringContent already sets it, but pin the exact value the caller asked for (e.g. form-urlencoded).
                httpRequest.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(request.ContentType);
            }

            // The response is disposed when this method returns, so the body must be read here
            // first.
            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
            var body = await ReadBodyAsync(response.Content, cancellationToken).ConfigureAwait(false);

            // Non-success status codes are returned, not thrown. Each caller decides what a 4xx or
            // 5xx means.
            return new TfaHttpResponse
            {
                StatusCode = (int)response.StatusCode,
                Body = body
            };
        }

        private static Task<string> ReadBodyAsync(HttpContent content, CancellationToken cancellationToken)
        {
            // ReadAsStringAsync() takes no CancellationToken overload in net48, so honor an already-requested
            // cancellation up front; the network call itself is bounded by the HttpClient timeout regardless.
            cancellationToken.ThrowIfCancellationRequested();
            return content.ReadAsStringAsync();
        }
    }
}
