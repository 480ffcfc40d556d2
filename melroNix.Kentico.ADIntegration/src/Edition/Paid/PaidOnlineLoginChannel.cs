/*
 * Signs the plugin admin in through the online customer API when the site is online and no
 * credentials are saved yet. After the customer key lookup succeeds, it stores the email and a
 * hash of the password and marks the admin in the session; if the lookup fails, nothing is stored.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Ports.Paid;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>Paid admin login when internet is available.</summary>
    public sealed class PaidOnlineLoginChannel : IAdminLoginChannel
    {
        private readonly IPaidMelroNixApi _api;
        private readonly ISettingsRepository _settings;
        private readonly IPasswordHasher _passwordHasher;
        private readonly ISessionAdminContext _session;

        public PaidOnlineLoginChannel(
            IPaidMelroNixApi api,
            ISettingsRepository settings,
            IPasswordHasher passwordHasher,
            ISessionAdminContext session)
        {
            _api = api;
            _settings = settings;
            _passwordHasher = passwordHasher;
            _session = session;
        }

        public bool CanHandle(bool hasSavedCredentials, bool hasInternet)
        {
            // This channel takes only the first online sign-in; offline logins, or logins with
            // credentials already saved, must be handled by another channel.
            return hasInternet && !hasSavedCredentials;
        }

        public async Task<MOResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            var customerKey = await _api.GetCustomerKeyAsync(email, password, cancellationToken).ConfigureAwait(false);
            if (!customerKey.Success)
            {
                // The API's own error text is shown when present, otherwise a generic message.
                return MOResult.Fail(customerKey.ErrorMessage ?? "Unable to retrieve customer key.");
            }

            // A non-empty "userid" is what AdminRegistrationStep treats as registration done. The
            // password is saved only as the hasher's output, never as plain text.
            _settings.Set("userid", email);
            _settings.Set("password", _passwordHasher.HashPassword(password));
            _session.SetAdminEmail(email);
            return MOResult.Ok("Success");
        }
    }
}
