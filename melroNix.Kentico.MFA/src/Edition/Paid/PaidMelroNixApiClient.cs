/*
 * Calls the licensing service's REST endpoints through an injected HTTP service, reading the host
 * and credentials from the settings repository on every call. GetCustomerKeyAsync stores the
 * customer key, API key and token that the license, update, deactivation and email calls later
 * read back. Those signed calls send Customer-Key, a Timestamp and an Authorization value built by
 * ComputeSha512Hex from key, time and API key. NormalizeHost supplies the base URL for every
 * request. Errors inside each method's try block are caught and logged, and turned into null,
 * false or a failed result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Paid;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Domain.Results;

namespace melroNix.Kentico.MFA.Edition.Paid {
    /// <summary>
    /// HTTP client for the Paid edition's customer, license, notification and support API calls.
    /// </summary>
    public sealed class PaidMelroNixApiClient : IPaidMelroNixApi {
        /// <summary>
        /// Injected sender; every request in this class goes through its SendAsync, either directly
        /// or via SendForBodyAsync.
        /// </summary>
        private readonly IHttpClientService _httpClient;
        /// <summary>
        /// Read for the host and credentials on every call, and written by GetCustomerKeyAsync and
        /// DeactivateLicenseAsync.
        /// </summary>
        private readonly ISettingsRepository _repository;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// One serializer instance builds all JSON payloads here and parses the key response.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public PaidMelroNixApiClient(IHttpClientService httpClient, ISettingsRepository repository, IPluginLogger logger) {
            _httpClient = httpClient;
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Exchanges an email and password for the account's id, API key and token, and saves them
        /// along with the host. A non-success status, an unparsable body, or an id, apiKey or token
        /// entry missing from the response (the dictionary indexer throws) all land in the catch.
        /// All of them return the same fixed error message, so callers cannot tell these causes
        /// apart.
        /// </summary>
        public async Task<CustomerKeyResult> GetCustomerKeyAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken)) {
            // The host is resolved before the try, so the stored value, or the default when it is
            // blank, is what gets saved on success.
            string host = NormalizeHost(_repository.Get("MelroNixHostName"));
            string url = host + "/moas/rest/customer/key";
            string payload = _serializer.Serialize(new {
                email = email, password = password
            });
            try {
                _logger.LogDebug("Paid API request [GetCustomerKey]: POST " + url);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic");
                // SendForBodyAsync throws on a non-2xx status, which sends that case to the catch
                // below.
                string body = await SendForBodyAsync(request, cancellationToken).ConfigureAwait(false);
                // The body holds the API key and token that sign later calls, so it is not logged.
                LogDebugResponse("GetCustomerKey", "received");
                Dictionary<string, object> data = _serializer.Deserialize<Dictionary<string, object>>(body);
                CustomerKeyResult result = new CustomerKeyResult {
                    Success = true,
                    CustomerId = data["id"]?.ToString(),
                    ApiKey = data["apiKey"]?.ToString(),
                    Token = data["token"]?.ToString()
                };
                // The writes happen only after all three entries were read, so a response missing
                // an entry throws before any setting changes.
                _repository.Set("MelroNixHostName", host);
                _repository.Set("admin_customer_key", result.CustomerId);
                _repository.Set("admin_api_key", result.ApiKey);
                _repository.Set("customer_token", result.Token);
                return result;
            } catch (Exception ex) {
                _logger.LogError("Paid customer key lookup failed.", ex);
                return new CustomerKeyResult {
                    Success = false, ErrorMessage = "Invalid customer or password found, verify and try again!!"
                };
            }
        }

        /// <summary>
        /// Posts the stored customer key and plan name and returns the raw JSON body for the caller
        /// to parse. Only the Customer-Key header is sent, with no timestamp signature. Any error,
        /// including a non-2xx status thrown by SendForBodyAsync, yields null.
        /// </summary>
        public async Task<string> CheckCustomerLicenseAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string host = NormalizeHost(_repository.Get("MelroNixHostName"));
                string customerKey = _repository.Get("admin_customer_key");
                string url = host + "/moas/rest/customer/license";
                string payload = _serializer.Serialize(new {
                    customerId = customerKey, applicationName = _repository.Get("PlanName")
                });
                _logger.LogDebug("Paid API request [CheckCustomerLicense]: POST " + url + " payload=" + payload);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Customer-Key", customerKey);
                string body = await SendForBodyAsync(request, cancellationToken).ConfigureAwait(false);
                LogDebugResponse("CheckCustomerLicense", body);
                return body;
            } catch (Exception ex) {
                _logger.LogError("Check customer license request failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Verifies a license code for a domain; with isActiveCheck it uses the check endpoint
        /// instead of verify. Returns the raw body on a 2xx status, and null on a non-success
        /// status or any exception. A null domain throws at TrimEnd inside the try and so also
        /// gives null.
        /// </summary>
        public async Task<string> VerifyLicenseCodeAsync(string licenseKey, string domain, bool isActiveCheck = false, CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string host = NormalizeHost(_repository.Get("MelroNixHostName"));
                string path = isActiveCheck ? "/moas/api/backupcode/check" : "/moas/api/backupcode/verify";
                string customerKey = _repository.Get("admin_customer_key");
                string apiKey = _repository.Get("admin_api_key");
                // Whole seconds since the Unix epoch in UTC, truncated to int and formatted
                // invariantly, so the header value and the hashed string carry the same digits.
                string timestamp = ((int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                // The signature is the SHA-512 hex of customer key, timestamp and API key joined
                // in that order; for example key "C", time "100" and API key "K" hash the string
                // "C100K".
                string authorization = ComputeSha512Hex(customerKey + timestamp + apiKey);
                string content = _serializer.Serialize(new {
                    code = licenseKey, customerKey = customerKey, additionalFields = new {
                        field1 = domain.TrimEnd('/')
                    }
                });
                _logger.LogDebug("Paid API request [VerifyLicenseCode]: POST " + host + path + " payload=" + content);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, host + path) {
                    Content = new StringContent(content, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", authorization);
                // Unlike SendForBodyAsync, a non-2xx status is handled here without throwing: the
                // code is logged and null returned.
                HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) {
                    _logger.LogDebug("Paid API response [VerifyLicenseCode]: HTTP " + ((int) response.StatusCode).ToString());
                    return null;
                }
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogDebugResponse("VerifyLicenseCode", body);
                return body;
            } catch (Exception ex) {
                _logger.LogError("Verify license code request failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Requests plugin metadata for this plugin slug, plan name and plan type, and returns the
        /// raw body or null. Without a stored customer key and API key it returns null before
        /// building any request.
        /// </summary>
        public async Task<string> CheckPluginUpdateAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string host = NormalizeHost(_repository.Get("MelroNixHostName"));
                string customerKey = _repository.Get("admin_customer_key");
                string apiKey = _repository.Get("admin_api_key");
                if (string.IsNullOrEmpty(customerKey) || string.IsNullOrEmpty(apiKey)) {
                    return null;
                }
                string timestamp = ((int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                string authorization = ComputeSha512Hex(customerKey + timestamp + apiKey);
                // The profile is resolved from the service scope; when it resolves to null, the
                // constant slug is used.
                IPluginProfile profile = PluginServiceScope.Resolve<IPluginProfile>();
                string pluginSlug = profile != null ? profile.PluginSlug : PluginConstants.PluginSlug;
                string payload = _serializer.Serialize(new {
                    pluginSlug = pluginSlug, licensePlanName = _repository.Get("PlanName"), customerId = customerKey, licenseType = _repository.Get("PlanType")
                });
                _logger.LogDebug("Paid API request [CheckPluginUpdate]: POST " + host + "/moas/api/plugin/metadata payload=" + payload);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, host + "/moas/api/plugin/metadata") {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", authorization);
                HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) {
                    _logger.LogDebug("Paid API response [CheckPluginUpdate]: HTTP " + ((int) response.StatusCode).ToString());
                    return null;
                }
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogDebugResponse("CheckPluginUpdate", body);
                return body;
            } catch (Exception ex) {
                _logger.LogError("Check plugin update request failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Deactivates the license code for the domain and clears the stored sml_lk record only
        /// when the status is 2xx. Missing credentials or an empty code return false with no
        /// request sent. A rejected request leaves the record in place.
        /// </summary>
        public async Task<bool> DeactivateLicenseAsync(string licenseCode, string domain, CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string host = NormalizeHost(_repository.Get("MelroNixHostName"));
                string customerKey = _repository.Get("admin_customer_key");
                string apiKey = _repository.Get("admin_api_key");
                if (string.IsNullOrEmpty(customerKey) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(licenseCode)) {
                    return false;
                }
                string timestamp = ((int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                string authorization = ComputeSha512Hex(customerKey + timestamp + apiKey);
                string payload = _serializer.Serialize(new {
                    code = licenseCode, customerKey = customerKey, additionalFields = new {
                        field1 = domain.TrimEnd('/')
                    }
                });
                _logger.LogDebug("Paid API request [DeactivateLicense]: POST " + host + "/moas/api/backupcode/updatestatus payload=" + payload);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, host + "/moas/api/backupcode/updatestatus") {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", authorization);
                HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The status code is logged for every response, successful or not.
                _logger.LogDebug("Paid API response [DeactivateLicense]: HTTP " + ((int) response.StatusCode).ToString());
                if (!response.IsSuccessStatusCode) {
                    return false;
                }
                _repository.Set("sml_lk", string.Empty);
                return true;
            } catch (Exception ex) {
                _logger.LogError("Deactivate license request failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends an email to the address stored under userid and returns whether the status was
        /// 2xx. Customer key, API key, userid, subject and body must all be non-empty, or it
        /// returns false without sending.
        /// </summary>
        public async Task<bool> SendAdminEmailAsync(string subject, string bodyContent, CancellationToken cancellationToken = default(CancellationToken)) {
            try {
                string host = NormalizeHost(_repository.Get("MelroNixHostName"));
                string customerKey = _repository.Get("admin_customer_key");
                string apiKey = _repository.Get("admin_api_key");
                string userId = _repository.Get("userid");
                if (string.IsNullOrEmpty(customerKey) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(bodyContent)) {
                    return false;
                }
                string timestamp = ((int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                string authorization = ComputeSha512Hex(customerKey + timestamp + apiKey);
                string payload = _serializer.Serialize(new {
                    customerKey = customerKey, sendEmail = true, email = new {
                        customerKey = customerKey, fromEmail = "no-reply@auth-vendor.example", fromName = "Auth Vendor Inc", toEmail = userId, toName = string.Empty, subject = subject, content = bodyContent, bccEmail = "cms-support@auth-vendor.example"
                    }
                });
                // Only the subject is logged; the body content is kept out of the debug line.
                _logger.LogDebug("Paid API request [SendAdminEmail]: POST " + host + "/moas/api/notify/send subject=" + subject);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, host + "/moas/api/notify/send") {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Customer-Key", customerKey);
                request.Headers.Add("Timestamp", timestamp);
                request.Headers.Add("Authorization", authorization);
                HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug("Paid API response [SendAdminEmail]: HTTP " + ((int) response.StatusCode).ToString());
                return response.IsSuccessStatusCode;
            } catch (Exception ex) {
                _logger.LogError("Send admin email request failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Posts a support query with no customer headers, so it does not depend on stored
        /// credentials. Null fields are sent as empty strings. Success needs both a 2xx status and
        /// a body containing "Query submitted" in any letter case; any other body is reported as a
        /// failure.
        /// </summary>
        public async Task<MOResult> SubmitSupportQueryAsync(string name, string email, string formattedQuery, string company, CancellationToken cancellationToken = default(CancellationToken)) {
            string host = NormalizeHost(_repository.Get("MelroNixHostName"));
            string url = host + "/moas/rest/customer/contact-us";
            string payload = _serializer.Serialize(new {
                firstName = name ?? string.Empty, company = company ?? string.Empty, email = email ?? string.Empty, query = formattedQuery ?? string.Empty, ccEmail = "cms-support@auth-vendor.example"
            });
            try {
                _logger.LogDebug("Paid API request [SubmitSupportQuery]: POST " + url + " payload=" + payload);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) {
                    _logger.LogDebug("Paid API response [SubmitSupportQuery]: HTTP " + ((int) response.StatusCode).ToString());
                    return MOResult.Fail("Unable to submit your query. Please try again.");
                }
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                LogDebugResponse("SubmitSupportQuery", body);
                if (!string.IsNullOrEmpty(body) && body.IndexOf("Query submitted", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return MOResult.Ok("Success");
                }
                return MOResult.Fail("Unable to submit your query. Please try again.");
            } catch (Exception ex) {
                _logger.LogError("Paid support query submission failed.", ex);
                return MOResult.Fail("Unable to submit your query. Please check your connection and try again.");
            }
        }

        /// <summary>
        /// A null body is logged as empty text.
        /// </summary>
        private void LogDebugResponse(string operation, string body) {
            _logger.LogDebug("Paid API response [" + operation + "]: " + (body ?? string.Empty));
        }

        /// <summary>
        /// Sends the request and returns the body. EnsureSuccessStatusCode throws
        /// HttpRequestException on a non-2xx status, and callers rely on their own catch to turn
        /// that into a failure value.
        /// </summary>
        private async Task<string> SendForBodyAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A blank or whitespace host falls back to the built-in default; otherwise trailing
        /// slashes are trimmed. For example "x//" becomes "x", so appending "/moas/..." gives a
        /// single slash.
        /// </summary>
        private static string NormalizeHost(string host) {
            if (string.IsNullOrWhiteSpace(host)) {
                return "https://login.auth-vendor.example";
            }
            return host.TrimEnd('/');
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-512 and writes each of the 64 bytes as two lower-case
        /// hex digits (byte 10 becomes "0a"), giving a 128-character string.
        /// </summary>
        private static string ComputeSha512Hex(string input) {
            using (System.Security.Cryptography.SHA512 sha512 = System.Security.Cryptography.SHA512.Create()) {
                byte[] hash = sha512.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
