/*
 * Sends trial registration, support queries and one-time-password requests as JSON POSTs to URLs
 * read from settings, each with the X-API-KEY header. Every public method has the same shape: a
 * linked token source adds a 15-second limit to the caller's token, and the response must have a
 * success status. The body is then logged and parsed into an MOResult or a TrialOtpSendResult.
 * Exceptions never leave these methods, because each catch turns them into a result. Registration
 * writes the sml_lk setting when the server reports an existing customer, and OTP sending reads
 * the userid setting that registration stores.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Security;

namespace melroNix.Kentico.MFA.Edition.Trial
{
    /// <summary>
    /// Plain HTTP client for trial registration and OTP APIs.
    /// </summary>
    public sealed class TrialRegistrationApiClient : ITrialRegistrationApi
    {
        /// <summary>
        /// Sent unchanged as the X-API-KEY header on every request this class makes.
        /// </summary>
        private static readonly string ApiKey = "YOUR_API_KEY";

        private readonly IHttpClientService _httpClient;
        private readonly ISettingsRepository _repository;
        private readonly IConfigCryptoService _crypto;
        private readonly IPluginLogger _logger;
        private readonly IMacAddressHelper _macAddressHelper;
        /// <summary>
        /// One serializer instance handles both the request bodies and the response parsing for all
        /// methods.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public TrialRegistrationApiClient(
            IHttpClientService httpClient,
            ISettingsRepository repository,
            IConfigCryptoService crypto,
            IPluginLogger logger,
            IMacAddressHelper macAddressHelper)
        {
            _httpClient = httpClient;
            _repository = repository;
            _crypto = crypto;
            _logger = logger;
            _macAddressHelper = macAddressHelper;
        }

        public async Task<MOResult> RegisterCustomerAsync(
            TrialRegistrationRequest request,
            CancellationToken cancellationToken = default)
        {
            // The linked source cancels on whichever comes first, the caller's token or the
            // 15-second limit. Disposing it at the end of the using block also releases its timer.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    var url = _repository.Get("TrialRegistrationUrl");
                    _logger.LogDebug("Trial API request [RegisterCustomer]: POST " + url);
                    using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        // The whole TrialRegistrationRequest is serialized, including Password.
                        // Unlike the OTP send, its payload is not written to the debug log.
                        message.Content = new StringContent(
                            _serializer.Serialize(request),
                            Encoding.UTF8,
                            "application/json");
                        message.Headers.Add("X-API-KEY", ApiKey);

                        using (var response = await _httpClient.SendAsync(message, cts.Token).ConfigureAwait(false))
                        {
                            // A non-success status throws HttpRequestException, which the catches
                            // below handle instead of parsing the body.
                            response.EnsureSuccessStatusCode();
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _logger.LogDebug("Trial API response [RegisterCustomer]: " + (body ?? string.Empty));
                            return ParseRegistrationResponse(body);
                        }
                    }
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    _logger.LogWarning("Trial registration request timed out.");
                    // Returned as success with the message "Timeout", so
                    // TrialRegisterTrialAdminUseCase goes on to store the credentials.
                    return MOResult.Ok("Timeout");
                }
                catch (HttpRequestException httpEx) when (httpEx.InnerException is SocketException socketEx
                    && socketEx.SocketErrorCode == SocketError.TimedOut)
                {
                    _logger.LogWarning("Trial registration request timed out.");
                    return MOResult.Ok("Timeout");
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError("Trial registration HTTP request failed.", httpEx);
                    // Transport errors and non-success status codes are also reported as success,
                    // with "Error" as the message.
                    return MOResult.Ok("Error");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Trial registration failed.", ex);
                    return MOResult.Ok("Error");
                }
            }
        }

        /// <summary>
        /// Classifies the body by case-insensitive substring search, not by reading fields, so the
        /// order of the checks decides the outcome. For example, a body containing both
        /// "AccountBlocked" and "Success" yields the blocked failure. A body that matches none of
        /// the earlier checks but contains "New" anywhere counts as success. A null body throws
        /// here, which RegisterCustomerAsync reports as "Error".
        /// </summary>
        internal MOResult ParseRegistrationResponse(string body)
        {
            if (body.IndexOf("CustomerAlreadyExists", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Only in this case is the body deserialized, as string values. An expiry sent by
                // the server replaces the locally generated sml_lk value, stored in trial form.
                var map = _serializer.Deserialize<Dictionary<string, string>>(body);
                if (map != null && map.ContainsKey("expiry"))
                {
                    _repository.Set(
                        "sml_lk",
                        LicenseKeyHelper.EncryptTrial(_crypto, map["expiry"]));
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

            if (body.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MOResult.Ok("Success");
            }

            // Anything unrecognised, including an empty body, fails with the raw body as its
            // message.
            return MOResult.Fail(body);
        }

        public async Task<MOResult> SubmitSupportQueryAsync(
            string name,
            string email,
            string formattedQuery,
            CancellationToken cancellationToken = default)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    // Null arguments become empty strings, and PhoneNumber is always sent empty.
                    // The anonymous type's property names become the JSON field names.
                    var payload = _serializer.Serialize(new
                    {
                        Name = name ?? string.Empty,
                        Email = email ?? string.Empty,
                        PhoneNumber = string.Empty,
                        Query = formattedQuery ?? string.Empty
                    });

                    var url = _repository.Get("TrialQueryUrl");
                    _logger.LogDebug("Trial API request [SubmitSupportQuery]: POST " + url + " payload=" + payload);
                    using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                        message.Headers.Add("X-API-KEY", ApiKey);

                        using (var response = await _httpClient.SendAsync(message, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _logger.LogDebug("Trial API response [SubmitSupportQuery]: " + (body ?? string.Empty));

                            // Success needs only the word "Success" somewhere in the body, in any
                            // case. Any other 2xx body, including an empty one, is a failure.
                            if (!string.IsNullOrEmpty(body)
                                && body.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return MOResult.Ok("Success");
                            }

                            return MOResult.Fail("Unable to submit your query. Please try again.");
                        }
                    }
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    _logger.LogWarning("Trial support query request timed out.");
                    return MOResult.Fail("Request timed out. Please try again.");
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError("Trial support query HTTP request failed.", httpEx);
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
        /// Returns a TrialOtpSendResult instead of an MOResult, because a successful send must
        /// carry the txId that VerifyOtpAsync later needs.
        /// </summary>
        public async Task<TrialOtpSendResult> SendOtpAsync(
            string emailOrPhone,
            string authType,
            CancellationToken cancellationToken = default)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    var url = _repository.Get("TrialSendOtpUrl");
                    // customerEmail comes from the userid setting, which
                    // TrialRegisterTrialAdminUseCase writes after registration. When that setting
                    // is unset, it is sent empty.
                    var payload = _serializer.Serialize(new Dictionary<string, string>
                    {
                        { "emailOrPhone", emailOrPhone ?? string.Empty },
                        { "authType", authType ?? string.Empty },
                        { "macAddress", _macAddressHelper.GetMacAddress() },
                        { "customerEmail", _repository.Get("userid") ?? string.Empty }
                    });

                    _logger.LogDebug("Trial API request [SendOtp]: POST " + url + " payload=" + payload);
                    using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                        message.Headers.Add("X-API-KEY", ApiKey);

                        using (var response = await _httpClient.SendAsync(message, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _logger.LogDebug("Trial API response [SendOtp]: " + (body ?? string.Empty));
                            return ParseSendOtpResponse(body);
                        }
                    }
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    _logger.LogWarning("Trial send OTP request timed out.");
                    return TrialOtpSendResult.Fail("Request timed out. Please try again.");
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError("Trial send OTP HTTP request failed.", httpEx);
                    return TrialOtpSendResult.Fail("Failed to send OTP. Please check your connection and try again.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Trial send OTP failed.", ex);
                    return TrialOtpSendResult.Fail("Failed to send OTP. Please try again.");
                }
            }
        }

        public async Task<MOResult> VerifyOtpAsync(
            string transactionId,
            string token,
            CancellationToken cancellationToken = default)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    var url = _repository.Get("TrialVerifyOtpUrl");
                    // transactionId is expected to be the txId that ParseSendOtpResponse took from
                    // the send response. It is sent with the same MAC value as the send request.
                    var payload = _serializer.Serialize(new Dictionary<string, string>
                    {
                        { "txId", transactionId ?? string.Empty },
                        { "token", token ?? string.Empty },
                        { "macAddress", _macAddressHelper.GetMacAddress() }
                    });

                    _logger.LogDebug("Trial API request [VerifyOtp]: POST " + url);
                    using (var message = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                        message.Headers.Add("X-API-KEY", ApiKey);

                        using (var response = await _httpClient.SendAsync(message, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _logger.LogDebug("Trial API response [VerifyOtp]: " + (body ?? string.Empty));
                            return ParseVerifyOtpResponse(body);
                        }
                    }
                }
                catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                {
                    _logger.LogWarning("Trial verify OTP request timed out.");
                    return MOResult.Fail("Request timed out. Please try again.");
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError("Trial verify OTP HTTP request failed.", httpEx);
                    return MOResult.Fail("Failed to verify OTP. Please check your connection and try again.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Trial verify OTP failed.", ex);
                    return MOResult.Fail("Failed to verify OTP. Please try again.");
                }
            }
        }

        /// <summary>
        /// Success needs both a status of "SUCCESS" (any case) and a non-blank txId. For example,
        /// {"status":"SUCCESS"} without txId falls through to the message check and then to the
        /// generic failure. Values are deserialized as objects, so they are compared through
        /// ToString.
        /// </summary>
        private TrialOtpSendResult ParseSendOtpResponse(string body)
        {
            var map = DeserializeResponse(body);
            if (map == null)
            {
                return TrialOtpSendResult.Fail("Failed to send OTP. Please try again.");
            }

            if (map.TryGetValue("status", out var status)
                && string.Equals(status?.ToString(), "SUCCESS", StringComparison.OrdinalIgnoreCase)
                && map.TryGetValue("txId", out var txId)
                && !string.IsNullOrWhiteSpace(txId?.ToString()))
            {
                return TrialOtpSendResult.Ok(txId.ToString(), "OTP sent successfully.");
            }

            // A message from the server is passed to the caller as is, even when status was
            // SUCCESS but txId was missing.
            if (map.TryGetValue("message", out var msg) && msg != null)
            {
                return TrialOtpSendResult.Fail(msg.ToString());
            }

            return TrialOtpSendResult.Fail("Failed to send OTP. Please try again.");
        }

        /// <summary>
        /// A non-SUCCESS status with a message returns that message. An empty, unparseable or
        /// status-less body without a message yields "Invalid OTP.".
        /// </summary>
        private MOResult ParseVerifyOtpResponse(string body)
        {
            var map = DeserializeResponse(body);
            if (map != null
                && map.TryGetValue("status", out var status)
                && string.Equals(status?.ToString(), "SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return MOResult.Ok("Success");
            }

            if (map != null && map.TryGetValue("message", out var msg) && msg != null)
            {
                return MOResult.Fail(msg.ToString());
            }

            return MOResult.Fail("Invalid OTP.");
        }

        /// <summary>
        /// Returns null instead of throwing for a blank or malformed body, so both OTP parsers
        /// handle missing data with one null check. Only parse failures are logged; blank bodies
        /// are not.
        /// </summary>
        private Dictionary<string, object> DeserializeResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return _serializer.Deserialize<Dictionary<string, object>>(body);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to parse trial OTP API response.", ex);
                return null;
            }
        }
    }
}
