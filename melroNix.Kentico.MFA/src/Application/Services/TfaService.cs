/*
 * Runs the two-factor flows for admin method setup, end-user enrolment and sign-in verification,
 * and stores the related site settings. Each check resolves the pending username from the session,
 * uses one attempt from a rate-limit bucket keyed by method and username, verifies the code
 * through the orchestrator (authenticator apps) or the trial registration API (email and SMS
 * codes), and resets the bucket on success. HandleAfterValidation then saves configuration or
 * marks the session verified, depending on the flow. In the end-user flows SendOtpAsync must run
 * before ValidateOtpAsync, because it stores the transaction id, username and destination that the
 * check compares against. The flow methods read settings for the default site, while the enable
 * toggles and integration settings take a site id.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CMS.Helpers;
using CMS.SiteProvider;
using Google.Authenticator;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.Ports.Trial;
using melroNix.Kentico.MFA.Domain;
using melroNix.Kentico.MFA.Domain.Entities;
using melroNix.Kentico.MFA.Infrastructure.Security;
using melroNix.Kentico.MFA.Infrastructure.Utils;
using melroNix.Tfa.Methods.Contracts.Dtos;
using melroNix.Tfa.Methods.Contracts.Enums;

namespace melroNix.Kentico.MFA.Application.Services
{

    /// <summary>
    /// Implements three service interfaces over one settings row per site and one user row per
    /// username.
    /// </summary>
    public sealed class TfaService : ITfaService, ITfaPolicyService, ITfaAdminSettingsService
    {
        /// <summary>
        /// Per-site settings row holding the enabled flags, the configured and enabled method
        /// lists, and the names of the session keys used to read the pending user.
        /// </summary>
        private readonly IMotfaSettingsRepository _settingsRepository;
        private readonly IMotfaUserRepository _userRepository;
        private readonly ITwoFactorMethodOrchestrator _orchestrator;
        private readonly IConfigCryptoService _crypto;
        private readonly IMOSessionStore _sessionStore;
        /// <summary>
        /// Key-value admin settings; here only read for the "userid" fallback in the admin flow.
        /// </summary>
        private readonly ISettingsRepository _settings;
        private readonly ITfaRateLimiter _rateLimiter;
        /// <summary>
        /// Sends and verifies email and SMS one-time codes and returns the transaction id that ties
        /// a send to its check.
        /// </summary>
        private readonly ITrialRegistrationApi _trialRegistrationApi;

        public TfaService(
            IMotfaSettingsRepository settingsRepository,
            IMotfaUserRepository userRepository,
            ITwoFactorMethodOrchestrator orchestrator,
            IConfigCryptoService crypto,
            IMOSessionStore sessionStore,
            ISettingsRepository adminSettingsRepository,
            ITfaRateLimiter rateLimiter, 
            ITrialRegistrationApi trialRegistrationApi)
        {
            _settingsRepository = settingsRepository;
            _userRepository = userRepository;
            _orchestrator = orchestrator;
            _crypto = crypto;
            _sessionStore = sessionStore;
            _settings = adminSettingsRepository;
            _rateLimiter = rateLimiter;
            _trialRegistrationApi = trialRegistrationApi;
        }

        /// <summary>
        /// Creates the settings row for the site when it is missing, so a following Get has a row
        /// to load.
        /// </summary>
        public void EnsureSiteSettings(int siteId)
        {
            _settingsRepository.EnsureSiteRow(siteId);
        }

        /// <summary>
        /// Returns a shared secret with QR and manual-entry data for an authenticator app. A new
        /// secret is generated on every call but used only when the pending user has no row yet;
        /// for an existing row the stored secret is decrypted and returned, so a repeated setup
        /// shows the same key.
        /// </summary>
        public AuthenticatorSetupViewModel BeginAuthenticatorSetup(TfaValidationFlow flow)
        {
            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);

            var username = ResolveUserName(motfa.TFAPendingUserNameKey, flow);
            var user = _userRepository.GetByUserName(PluginConstants.DefaultSiteId, username);
            var secret = TotpSecretGenerator.GenerateBase32Secret();

            // With no row, one is saved now holding the encrypted secret, so ValidateTotpAsync can
            // decrypt the same secret when the first code is checked. A non-numeric session id
            // leaves uid at 0, and a missing session email falls back to the username.
            if (user is null)
            {
                int.TryParse(_sessionStore.Get(motfa.TFAPendingUserIdKey), out var uid);
                user = new MOTFAUser
                {
                    UserId = uid,
                    UserName = username,
                    SiteId = PluginConstants.DefaultSiteId,
                    AuthenticatorSharedSecretKey = _crypto.Encrypt(secret),
                    Email = _sessionStore.Get(motfa.TFAPendingUserEmailKey) ?? username,
                    PhoneNumber = _sessionStore.Get(motfa.TFAPendingUserPhoneKey)
                };
                _userRepository.Update(user);
            }
            else
            {
                secret = _crypto.Decrypt(user.AuthenticatorSharedSecretKey, "");
            }

            var tfa = new TwoFactorAuthenticator();
            // The account label is the stored username, and the plain secret is passed, not its
            // encrypted form.
            var setup = tfa.GenerateSetupCode("melroNix", user.UserName, secret, false, 3);

            return new AuthenticatorSetupViewModel
            {
                Secret = secret,
                QrCodeImageUrl = setup.QrCodeSetupImageUrl,
                ManualEntryKey = setup.ManualEntryKey
            };
        }
        /// <summary>
        /// Checks an authenticator code for the pending user. Input checks run before the rate
        /// limit, so a null request, blank code or unknown method costs no attempt; after that
        /// every call uses one attempt, even when the user is missing or the code is wrong.
        /// </summary>
        public async Task<TfaValidationResult> ValidateTotpAsync(TfaValidateRequest request)
        {
            if (request == null)
            {
                return TfaValidationResult.Fail("Invalid request.");
            }

            if (string.IsNullOrWhiteSpace(request.Code))
            {
                return TfaValidationResult.Fail("Passcode is required.");
            }

            // Matches the key case-insensitively and gives null for any unknown or blank key.
            var methodType = ResolveMethodType(request.MethodKey);
            if (methodType == null)
            {
                return TfaValidationResult.Fail("Unsupported authenticator method.");
            }

            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            var username = ResolveUserName(motfa.TFAPendingUserNameKey, request.Flow);
            // The bucket is the same one SendOtpAsync and ValidateOtpAsync use for this method and
            // user, so sends and checks draw from one allowance.
            if (!TryConsumeRateLimit(request.MethodKey, username, out var rateLimitError))
            {
                return TfaValidationResult.Fail(rateLimitError);
            }
            var user = _userRepository.GetByUserName(PluginConstants.DefaultSiteId, username);
            // Requires a user row with a stored secret, which BeginAuthenticatorSetup creates.
            if (user == null || string.IsNullOrEmpty(user.AuthenticatorSharedSecretKey))
            {
                return TfaValidationResult.Fail("Invalid user found.");
            }

            // Decryption that yields blank text is rejected as a missing secret instead of being
            // passed to the verifier.
            var sharedSecret = _crypto.Decrypt(user.AuthenticatorSharedSecretKey, "");
            if (string.IsNullOrWhiteSpace(sharedSecret))
            {
                return TfaValidationResult.Fail("Authenticator secret is missing. Click Configure again.");
            }

            // Only the plain secret and the trimmed code go to the orchestrator; the method type
            // picks the verifier.
            var context = new TfaContext
            {
                Secret = sharedSecret,
                Code = request.Code.Trim()
            };

            var verifyResult = await _orchestrator.VerifyAsync(methodType.Value, context);
            if (verifyResult.Status != TfaResultStatus.Success)
            {
                return TfaValidationResult.Fail(verifyResult.Message ?? "Invalid authenticator code.");
            }

            // Success clears the bucket, so later attempts start again from the full allowance.
            _rateLimiter.Reset(BuildRateLimitBucketKey(request.MethodKey, username));
            return HandleAfterValidation(request, user);
        }

        /// <summary>
        /// Sends a one-time code by email or SMS to a destination that must fit the pending user,
        /// and records the transaction in the session for ValidateOtpAsync.
        /// </summary>
        public async Task<TfaSendOtpResult> SendOtpAsync(TfaSendOtpRequest request)
        {
            if (request == null)
            {
                return TfaSendOtpResult.Fail("Invalid request.");
            }
            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            var username = ResolveUserName(motfa.TFAPendingUserNameKey, request.Flow);
            if (!TryConsumeRateLimit(request.MethodKey, username, out var rateLimitError))
            {
                return TfaSendOtpResult.Fail(rateLimitError);
            }

            // Only end-user flows load the user row; in the admin flow user stays null and no
            // destination check runs.
            var endUserFlow = request.Flow != TfaValidationFlow.Admin;
            MOTFAUser user = null;
            if (endUserFlow)
            {
                user = _userRepository.GetByUserName(PluginConstants.DefaultSiteId, username);
            }

            // Email is chosen by an exact, case-sensitive match on the method key; every other key
            // is treated as SMS.
            var isEmailMethod = string.Equals(PluginConstants.OtpOverEmailKey, request.MethodKey);
            // Takes the request value if given, otherwise the session value, trimmed, and
            // lowercased for email.
            var destination = ResolveOtpDestination(request, motfa);
            if (string.IsNullOrWhiteSpace(destination))
            {
                return TfaSendOtpResult.Fail(isEmailMethod ? "Email address is required." : "Phone number is required.");
            }

            // Sign-in requires the destination to equal the value on record (user row, then
            // session); enrolment only rejects a destination that differs from a value already on
            // the row.
            if (request.Flow == TfaValidationFlow.EndUserValidation)
            {
                if (!TryValidateSignInDestination(user, request.MethodKey, destination, motfa, out var signInDestinationError))
                {
                    return TfaSendOtpResult.Fail(signInDestinationError);
                }
            }
            else if (endUserFlow && !TryValidateDestinationAgainstUser(user, request.MethodKey, destination, out var destinationError))
            {
                return TfaSendOtpResult.Fail(destinationError);
            }
            // Tells the API which channel to use for the code.
            var identifierType = isEmailMethod ? "EMAIL" : "SMS";

            var sendResult = await _trialRegistrationApi.SendOtpAsync(destination, identifierType);
            if (!sendResult.Success)
            {
                return TfaSendOtpResult.Fail(sendResult.Message ?? "Failed to send OTP.");
            }

            // The check step accepts this transaction only for the same user and destination.
            _sessionStore.Save("OtpTransaction:" + request.MethodKey, sendResult.TransactionId + "|" + username + "|" + destination);
            // The transaction id goes back to the caller, which has to return it with the code.
            return TfaSendOtpResult.Ok("OTP sent successfully.", sendResult.TransactionId);
        }

        /// <summary>
        /// Checks a one-time code against the transaction from SendOtpAsync. It repeats the send
        /// step's destination resolution and checks so that the session record, built from username
        /// and destination, can be matched exactly.
        /// </summary>
        public async Task<TfaValidationResult> ValidateOtpAsync(TfaValidateOtpRequest request)
        {
            if (request == null)
            {
                return TfaValidationResult.Fail("Invalid request.");
            }

            if (string.IsNullOrWhiteSpace(request.Code))
            {
                return TfaValidationResult.Fail("OTP is required.");
            }

            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            var username = ResolveUserName(motfa.TFAPendingUserNameKey, request.Flow);
            if (!TryConsumeRateLimit(request.MethodKey, username, out var rateLimitError))
            {
                return TfaValidationResult.Fail(rateLimitError);
            }

            var endUserFlow = request.Flow != TfaValidationFlow.Admin;
            MOTFAUser user = null;
            if (endUserFlow)
            {
                user = _userRepository.GetByUserName(PluginConstants.DefaultSiteId, username);
            }

            // A send request is rebuilt so ResolveOtpDestination gives the same normalized
            // destination as at send time; any other destination makes the session comparison
            // below fail.
            var sendOtpRequest = new TfaSendOtpRequest
            {
                Flow = request.Flow,
                MethodKey = request.MethodKey,
                Email = request.Email,
                Phone = request.Phone
            };

            var destination = ResolveOtpDestination(sendOtpRequest, motfa);
            var isEmailMethod = string.Equals(PluginConstants.OtpOverEmailKey, request.MethodKey);
            if (string.IsNullOrWhiteSpace(destination))
            {
                return TfaValidationResult.Fail(isEmailMethod ? "Email address is required." : "Phone number is required.");
            }

            if (request.Flow == TfaValidationFlow.EndUserValidation)
            {
                if (!TryValidateSignInDestination(user, request.MethodKey, destination, motfa, out var signInDestinationError))
                {
                    return TfaValidationResult.Fail(signInDestinationError);
                }
            }
            else if (endUserFlow && !TryValidateDestinationAgainstUser(user, request.MethodKey, destination, out var destinationError))
            {
                return TfaValidationResult.Fail(destinationError);
            }
                
            // A missing transaction id means no send step completed. In the end-user flows the id
            // must be the one sent in this session for this user and destination.
            if (string.IsNullOrWhiteSpace(request.TransactionId) || endUserFlow &&
                _sessionStore.Get("OtpTransaction:" + request.MethodKey) != request.TransactionId.Trim() + "|" + username + "|" + destination)
            {
                return TfaValidationResult.Fail("OTP expired. Please request a new OTP.");
            }

            // The provider decides whether the code is right for this transaction; both values are
            // trimmed first.
            var verifyResult = await _trialRegistrationApi.VerifyOtpAsync(request.TransactionId.Trim(), request.Code.Trim());
            if (!verifyResult.Success)
            {
                return TfaValidationResult.Fail(verifyResult.Message ?? "Invalid OTP.");
            }

            _rateLimiter.Reset(BuildRateLimitBucketKey(request.MethodKey, username));
            // In enrolment a verified destination fills only a blank email or phone on the user
            // row and keeps any existing value. The row is saved later in HandleAfterValidation.
            if (request.Flow == TfaValidationFlow.EndUserConfig && user != null)
            {
                if (isEmailMethod && string.IsNullOrWhiteSpace(user.Email))
                {
                    user.Email = destination;
                }
                else if (!isEmailMethod && string.IsNullOrWhiteSpace(user.PhoneNumber))
                {
                    user.PhoneNumber = destination;
                }
            }

            // After validation only the flow and method key are needed.
            var tfaRequest = new TfaValidateRequest
            {
                Flow = request.Flow,
                MethodKey = request.MethodKey
            };
            return HandleAfterValidation(tfaRequest, user);
        }

        /// <summary>
        /// Adds or removes a method in the enabled list, but only for a method already in the
        /// configured list; blank or unconfigured keys are ignored without an error.
        /// </summary>
        public void SetMethodEnabled(string methodKey, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(methodKey))
            {
                return;
            }

            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            if (!MotfaMethodsJsonSerializer.Contains(motfa.MethodsConfigured, methodKey))
            {
                return;
            }

            motfa.MethodsEnabled = enabled
                ? MotfaMethodsJsonSerializer.Append(motfa.MethodsEnabled, methodKey)
                : MotfaMethodsJsonSerializer.Remove(motfa.MethodsEnabled, methodKey);
            _settingsRepository.Update(motfa);
        }

        /// <summary>
        /// Both checks read the method lists of the default site row.
        /// </summary>
        public bool IsMethodConfigured(string methodKey)
        {
            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            return MotfaMethodsJsonSerializer.Contains(motfa.MethodsConfigured, methodKey);
        }

        public bool IsMethodEnabled(string methodKey)
        {
            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            return MotfaMethodsJsonSerializer.Contains(motfa.MethodsEnabled, methodKey);
        }
        
        /// <summary>
        /// These four read or write one flag on the given site's row; each setter loads the row,
        /// changes the flag and saves it.
        /// </summary>
        public bool IsTfaEnabled(int siteId)
        {
            var motfa = _settingsRepository.Get(siteId);
            return motfa.IsTFAEnabled;
        }

        public bool IsTfaEnabledForAdmins(int siteId)
        {
            var motfa = _settingsRepository.Get(siteId);
            return motfa.IsTFAEnabledForAdmins;
        }

        public void SetGlobalTfaEnabled(int siteId, bool enabled)
        {
            var motfa = _settingsRepository.Get(siteId);
            motfa.IsTFAEnabled = enabled;
            _settingsRepository.Update(motfa);
        }

        public void SetAdminTfaEnabled(int siteId, bool enabled)
        {
            var motfa = _settingsRepository.Get(siteId);
            motfa.IsTFAEnabledForAdmins = enabled;
            _settingsRepository.Update(motfa);
        }

        /// <summary>
        /// Creates the row if missing and fills defaults: a blank endpoint becomes the default
        /// endpoint, while each session key name falls back to its default only when null, so an
        /// empty stored name is returned as empty.
        /// </summary>
        public TfaSiteIntegrationSettings GetSiteIntegrationSettings(int siteId)
        {
            _settingsRepository.EnsureSiteRow(siteId);
            var motfa = _settingsRepository.Get(siteId);
            return new TfaSiteIntegrationSettings
            {
                PostMfaEndpoint = string.IsNullOrWhiteSpace(motfa.PostMFAEndpoint)
                    ? PluginConstants.DefaultPostMfaEndpoint
                    : motfa.PostMFAEndpoint,
                PendingUserIdKey = motfa.TFAPendingUserIdKey ?? "userid",
                PendingUserNameKey = motfa.TFAPendingUserNameKey ?? "username",
                PendingUserEmailKey = motfa.TFAPendingUserEmailKey ?? "email",
                PendingUserPhoneKey = motfa.TFAPendingUserPhoneKey ?? "phone"
            };
        }

        /// <summary>
        /// Validates all four session key names (trimmed, non-blank) and the post-verification
        /// endpoint before any write, so a rejected call leaves the stored settings unchanged.
        /// </summary>
        public TfaValidationResult UpdateSiteIntegrationSettings(int siteId, TfaSiteIntegrationSettings integration)
        {
            if (integration == null)
            {
                return TfaValidationResult.Fail("Invalid settings.");
            }

            var idKey = integration.PendingUserIdKey?.Trim();
            var nameKey = integration.PendingUserNameKey?.Trim();
            var emailKey = integration.PendingUserEmailKey?.Trim();
            var phoneKey = integration.PendingUserPhoneKey?.Trim();

            if (string.IsNullOrWhiteSpace(idKey))
            {
                return TfaValidationResult.Fail("User ID session key is required.");
            }

            if (string.IsNullOrWhiteSpace(nameKey))
            {
                return TfaValidationResult.Fail("Username session key is required.");
            }

            if (string.IsNullOrWhiteSpace(emailKey))
            {
                return TfaValidationResult.Fail("Email session key is required.");
            }

            if (string.IsNullOrWhiteSpace(phoneKey))
            {
                return TfaValidationResult.Fail("Phone session key is required.");
            }

            var postMfa = integration.PostMfaEndpoint?.Trim() ?? string.Empty;
            // An endpoint that fails the same-origin relative path check returns that check's
            // error; an empty normalized result is replaced by the default below.
            if (!PluginUtils.TryValidateSameOriginRelativePath(postMfa, true, out var normalizedEndpoint, out var endpointError))
            {
                return TfaValidationResult.Fail(endpointError);
            }

            if (string.IsNullOrWhiteSpace(normalizedEndpoint))
            {
                normalizedEndpoint = PluginConstants.DefaultPostMfaEndpoint;
            }
            // Ensures the row exists before loading it for the update.
            EnsureSiteSettings(siteId);
            var motfa = _settingsRepository.Get(siteId);
            motfa.PostMFAEndpoint = normalizedEndpoint;
            motfa.TFAPendingUserIdKey = idKey;
            motfa.TFAPendingUserNameKey = nameKey;
            motfa.TFAPendingUserEmailKey = emailKey;
            motfa.TFAPendingUserPhoneKey = phoneKey;
            _settingsRepository.Update(motfa);

            return TfaValidationResult.Ok("2FA settings saved.", null);
        }

        /// <summary>
        /// Applies the outcome of a successful check according to the flow in the request.
        /// </summary>
        private TfaValidationResult HandleAfterValidation(TfaValidateRequest request, MOTFAUser user)
        {
            var motfa = _settingsRepository.Get(PluginConstants.DefaultSiteId);
            switch (request.Flow)
            {
                // Adds the method to the site's configured list, which SetMethodEnabled needs
                // before the method can be enabled.
                case TfaValidationFlow.Admin:
                {
                    motfa.MethodsConfigured = MotfaMethodsJsonSerializer.Append(motfa.MethodsConfigured, request.MethodKey);
                    _settingsRepository.Update(motfa);
                    return TfaValidationResult.Ok("2FA method configured successfully.", null);
                }
                case TfaValidationFlow.EndUserConfig:
                {
                    // With no row yet, as when enrolling by email or SMS before any authenticator
                    // setup, one is built from the session; an unparseable id becomes -1 and a
                    // fresh encrypted secret is stored.
                    if (user == null)
                    {
                        user = new MOTFAUser
                        {
                            UserId = int.TryParse(_sessionStore.Get(motfa.TFAPendingUserIdKey), out var uid) ? uid : -1,
                            UserName = _sessionStore.Get(motfa.TFAPendingUserNameKey),
                            SiteId = PluginConstants.DefaultSiteId,
                            AuthenticatorSharedSecretKey = _crypto.Encrypt(TotpSecretGenerator.GenerateBase32Secret()),
                            Email = _sessionStore.Get(motfa.TFAPendingUserEmailKey),
                            PhoneNumber = _sessionStore.Get(motfa.TFAPendingUserPhoneKey)
                        };
                    }

                    user.IsTfaConfigured = true;
                    // Replaces the user's method with this single key rather than appending to a
                    // list.
                    user.MethodsConfigured = request.MethodKey;
                    _userRepository.Update(user);
                    return TfaValidationResult.Ok("Two-factor authentication configured for your account.", null);
                }
                // Sign-in: marks the session verified and works out where to redirect.
                case TfaValidationFlow.EndUserValidation:
                {
                    // The verified flag is saved first, before the endpoint check below.
                    _sessionStore.Save(PluginConstants.IsTfaVerifiedSessionKey, "true");
                    var postMfa = motfa?.PostMFAEndpoint;
                    if (string.IsNullOrWhiteSpace(postMfa))
                    {
                        postMfa = PluginConstants.DefaultPostMfaEndpoint;
                    }

                    if (!PluginUtils.TryValidateSameOriginRelativePath(postMfa, false, out var redirectTarget, out var endpointError))
                    {
                        return TfaValidationResult.Fail(endpointError);
                    }

                    // A target that is only a query string is joined to the forms login path:
                    // "/?step=2" with a login path "/login" becomes "/login?step=2".
                    if (redirectTarget.StartsWith("?", StringComparison.Ordinal) || redirectTarget.StartsWith("/?", StringComparison.Ordinal))
                    {
                        var loginPath = PluginUtils.GetFormsAuthenticationLoginUrl(null);
                        redirectTarget = loginPath + redirectTarget.TrimStart('/');
                    }

                    return TfaValidationResult.Ok("Verification successful.", redirectTarget);
                }
                default:
                    return TfaValidationResult.Fail("Unsupported validation flow.");
            }
        }

        /// <summary>
        /// Prefers the value in the request and falls back to the session key named in settings,
        /// then normalizes the result.
        /// </summary>
        private string ResolveOtpDestination(TfaSendOtpRequest request, MOTFASettings settings)
        {

            var isEmailMethod = string.Equals(PluginConstants.OtpOverEmailKey, request.MethodKey);
            string destination;
            if (isEmailMethod)
            {
                destination = !string.IsNullOrWhiteSpace(request?.Email)
                    ? request.Email.Trim()
                    : _sessionStore.Get(settings.TFAPendingUserEmailKey)?.Trim();
            }
            else
            {
                destination = !string.IsNullOrWhiteSpace(request?.Phone)
                    ? request.Phone.Trim()
                    : _sessionStore.Get(settings.TFAPendingUserPhoneKey)?.Trim();
            }

            return NormalizeOtpDestination(destination, isEmailMethod);
        }

        /// <summary>
        /// Blank input is returned unchanged, so null stays null; phones are only trimmed, and
        /// email is trimmed and lowercased, so " User@Host " becomes "user@host".
        /// </summary>
        private static string NormalizeOtpDestination(string destination, bool isOtpOverEmail)
        {
            if (string.IsNullOrWhiteSpace(destination))
            {
                return destination;
            }

            destination = destination.Trim();
            if (!isOtpOverEmail)
            {
                return destination;
            }

            return destination.ToLowerInvariant();
        }

        /// <summary>
        /// Lenient check used during enrolment: passes when there is no user row, no destination,
        /// or no stored value for the method, and fails only when a stored value differs. Emails
        /// compare case-insensitively after trimming; phones compare by digits only.
        /// </summary>
        private static bool TryValidateDestinationAgainstUser(MOTFAUser user, string methodKey, string destination, out string error)
        {
            error = null;
            if (user == null || string.IsNullOrWhiteSpace(destination))
            {
                return true;
            }

            if (string.Equals(PluginConstants.OtpOverEmailKey, methodKey))
            {
                if (!string.IsNullOrWhiteSpace(user.Email) &&
                    !string.Equals(user.Email.Trim(), destination.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    error = "Email does not match the account on file.";
                    return false;
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(user.PhoneNumber) &&
                    !string.Equals(NormalizePhone(user.PhoneNumber), NormalizePhone(destination), StringComparison.Ordinal))
                {
                    error = "Phone number does not match the account on file.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Strict check for sign-in: the expected value comes from the user row, else from the
        /// pending-user session key, and must exist and match. With no user row a request still
        /// passes if the session holds a matching value.
        /// </summary>
        private bool TryValidateSignInDestination(MOTFAUser user, string methodKey, string destination, MOTFASettings settings, out string error)
        {
            error = null;
            var isEmailMethod = string.Equals(PluginConstants.OtpOverEmailKey, methodKey);
            var expected = isEmailMethod ? user?.Email : user?.PhoneNumber;
            if (string.IsNullOrWhiteSpace(expected))
            {
                expected = _sessionStore.Get(isEmailMethod ? settings.TFAPendingUserEmailKey : settings.TFAPendingUserPhoneKey);
            }

            if (string.IsNullOrWhiteSpace(expected))
            {
                error = isEmailMethod ? "No email address is on file for this account." : "No phone number is on file for this account.";
                return false;
            }

            var matches = isEmailMethod
                ? string.Equals(expected.Trim(), destination.Trim(), StringComparison.OrdinalIgnoreCase)
                : string.Equals(NormalizePhone(expected), NormalizePhone(destination), StringComparison.Ordinal);
            if (!matches)
            {
                error = isEmailMethod ? "Email does not match the account on file." : "Phone number does not match the account on file.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps only digits, so "+1 (555) 010-2030" and "15550102030" compare equal; blank input
        /// becomes empty.
        /// </summary>
        private static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var c in phone)
            {
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps a method key to the orchestrator's type with case-insensitive matches; unknown keys
        /// give null.
        /// </summary>
        private static TfaMethodType? ResolveMethodType(string methodKey)
        {
            if (string.Equals(methodKey, PluginConstants.GoogleAuthenticatorKey, StringComparison.OrdinalIgnoreCase))
            {
                return TfaMethodType.GoogleAuthenticator;
            }

            if (string.Equals(methodKey, PluginConstants.MicrosoftAuthenticatorKey, StringComparison.OrdinalIgnoreCase))
            {
                return TfaMethodType.MicrosoftAuthenticator;
            }

            if (string.Equals(methodKey, PluginConstants.OtpOverEmailKey, StringComparison.OrdinalIgnoreCase))
            {
                return TfaMethodType.EmailOtp;
            }

            if (string.Equals(methodKey, PluginConstants.OtpOverSmsKey, StringComparison.OrdinalIgnoreCase))
            {
                return TfaMethodType.SmsOtp;
            }

            return null;
        }

        /// <summary>
        /// Reads the pending username from the session under the configured key; only in the admin
        /// flow does an empty value fall back to the admin setting "userid". The result may still
        /// be null.
        /// </summary>
        private string ResolveUserName(string sessionUserKey, TfaValidationFlow flow)
        {
            var username = _sessionStore.Get(sessionUserKey);

            if (string.IsNullOrEmpty(username) && flow == TfaValidationFlow.Admin)
            {
                username = _settings.Get("userid");
            }

            return username;
        }

        /// <summary>
        /// Takes one attempt from the bucket within the configured window and maximum; when the
        /// limiter refuses, the caller stops with this generic message.
        /// </summary>
        private bool TryConsumeRateLimit(string methodKey, string username, out string error)
        {
            error = null;
            var bucket = BuildRateLimitBucketKey(methodKey, username);
            if (!_rateLimiter.TryAcquire(bucket, PluginConstants.TfaRateLimitMaxAttempts, PluginConstants.TfaRateLimitWindowSeconds))
            {
                error = "Too many attempts. Please try again later.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Spaces are removed from both parts: method "x y" and user "Jane Doe" give
        /// "MO_xy_JaneDoe", and a null username gives "MO_xy_".
        /// </summary>
        private static string BuildRateLimitBucketKey(string methodKey, string username)
        {
            return "MO_" + RemoveSpaces(methodKey) + "_" + RemoveSpaces(username);
        }

        /// <summary>
        /// Only ordinary spaces are removed; null or blank input becomes empty.
        /// </summary>
        private static string RemoveSpaces(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Replace(" ", string.Empty).Trim();
        }
    }
}
