/*
 * Builds, signs and sends Duo API calls. CallAsync canonicalizes the parameters once and puts them
 * in the query string, or in a form-encoded body for POST and PUT. It signs the date, method,
 * host, path and parameters with HMAC-SHA512 and sends the request through ITfaHttpClient. The
 * same URL, date and Authorization header are reused on every retry. A 429 answer is retried with
 * a doubling delay until the delay passes its cap, and after that the 429 response itself is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Infrastructure.Duo
{
    /// <summary>
    /// HMAC-SHA512 signed client for the Duo API. Every request goes through <see cref="ITfaHttpClient"/>,
    /// so it inherits AllowedHosts enforcement; HTTP 429 responses are retried with exponential backoff
    /// and jitter.
    /// </summary>
    public sealed class DuoApiClient : IDuoApiClient
    {
        /// <summary>
        /// Retry schedule: after each 429 the code waits 1000, 2000, 4000, 8000, 16000 and then
        /// 32000 ms, each plus jitter. The delay then reaches 64000, which exceeds MaxBackoffMs, so
        /// the next 429 is returned and at most seven sends are made.
        /// </summary>
        private const int InitialBackoffMs = 1000;
        private const int BackoffFactor = 2;
        private const int MaxBackoffMs = 32000;
        private const int RateLimitHttpCode = 429;

        private readonly ITfaHttpClient _httpClient;
        private readonly DuoSettings _settings;

        public DuoApiClient(ITfaHttpClient httpClient, DuoSettings settings)
        {
            _httpClient = httpClient;
            _settings = settings;
        }

        public async Task<DuoApiResponse> CallAsync(
            string method,
            string path,
            IDictionary<string, string> parameters,
            CancellationToken cancellationToken = default)
        {
            // This exact string is both signed and sent, so re-encoding the body or query
            // afterwards would break the signature. parameters must not be null; an empty
            // dictionary gives an empty string and no "?".
            var canonParams = CanonicalizeParams(parameters);
            var query = method is "POST" or "PUT" || parameters.Count == 0 ? string.Empty : "?" + canonParams;
            var url = "https://" + _settings.ApiHost + path + query;
            var date = DateToRfc822(DateTime.UtcNow);
            var auth = Sign(method, path, canonParams, date);

            var backoffMs = InitialBackoffMs;
            while (true)
            {
                var response = await _httpClient.SendAsync(new TfaHttpRequest
                {
                    Method = method,
                    Url = url,
                    Body = method is "POST" or "PUT" ? canonParams : null,
                    ContentType = "application/x-www-form-urlencoded",
                    Headers =
                    {
                        ["Authorization"] = auth,
                        ["X-Duo-Date"] = date,
                        ["Accept"] = "application/json"
                    }
                }, cancellationToken).ConfigureAwait(false);

                // Any status other than 429, including errors, is handed back unchanged; nothing
                // here throws for an HTTP failure.
                if (response.StatusCode != RateLimitHttpCode || backoffMs > MaxBackoffMs)
                {
                    return new DuoApiResponse { StatusCode = response.StatusCode, Body = response.Body };
                }

                await Task.Delay(backoffMs + TfaRandom.Next(1001), cancellationToken).ConfigureAwait(false);
                backoffMs *= BackoffFactor;
            }
        }

        private string Sign(string method, string path, string canonParams, string date)
        {
            // The signed text is five lines joined by \n in this fixed order. The host is
            // lower-cased and the method upper-cased, while path and parameters are used as
            // passed.
            var sigData = string.Join("\n", new[]
            {
                date,
                method.ToUpperInvariant(),
                _settings.ApiHost.ToLowerInvariant(),
                path,
                canonParams
            });

            using var hmac = new HMACSHA512(Encoding.ASCII.GetBytes(_settings.SecretKey));
            var hashHex = BitConverter.ToString(hmac.ComputeHash(Encoding.ASCII.GetBytes(sigData)))
                .Replace("-", string.Empty)
                .ToLowerInvariant();

            // The header is HTTP Basic, with the integration key as user name and the lowercase
            // hex digest as password.
            var basic = Convert.ToBase64String(Encoding.ASCII.GetBytes(_settings.IntegrationKey + ":" + hashHex));
            return "Basic " + basic;
        }

        /// <summary>
        /// RFC 3986 %-encoding with Duo's extra escapes (! ' ( ) * → %XX), upper-cased hex, "~" restored,
        /// "+" → %20, pairs sorted ordinally.
        /// </summary>
        private static string CanonicalizeParams(IDictionary<string, string> parameters)
        {
            var encoded = parameters
                .Select(p => FinishCanonicalize(WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)))
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToArray();

            return string.Join("&", encoded);
        }

        private static string FinishCanonicalize(string value)
        {
            // Example: key "q" with value "a b!" is encoded by WebUtility.UrlEncode to "q=a+b!".
            // This method then gives "q=a+b%21" and finally "q=a%20b%21". The "=" is never touched
            // because each whole pair is processed as one string, and pairs are sorted only after
            // this step.
            value = Regex.Replace(value, "(%[0-9A-Fa-f][0-9A-Fa-f])", m => m.Value.ToUpperInvariant());
            value = Regex.Replace(value, "([!'()*])", m => "%" + Convert.ToByte(m.Value[0]).ToString("X"));
            return value.Replace("%7E", "~").Replace("+", "%20");
        }

        private static string DateToRfc822(DateTime date)
        {
            // DateTime.UtcNow has Kind Utc, so CallAsync always gets "+00". Other kinds use only
            // the whole-hour part of the local offset, so an offset of -5 hours gives "-05".
            var offset = date.Kind == DateTimeKind.Utc
                ? 0
                : TimeZoneInfo.Local.GetUtcOffset(date).Hours;
            var sign = offset < 0 ? "-" : "+";
            offset = Math.Abs(offset);

            return date.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                + " " + sign + offset.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');
        }
    }
}
