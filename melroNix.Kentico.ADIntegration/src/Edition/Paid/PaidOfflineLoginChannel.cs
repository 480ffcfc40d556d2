/*
 * Handles paid admin login when there is neither an internet connection nor saved credentials. It
 * stores the e-mail as userid and a hash of the password in settings, puts the e-mail into the
 * session, and reports success. The userid written here is one of the settings the paid
 * maintenance cycles require before they run.
 */
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Domain.Results;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    /// <summary>Paid admin login when internet is unavailable.</summary>
    public sealed class PaidOfflineLoginChannel : IAdminLoginChannel
    {
        private readonly ISettingsRepository _settings;
        private readonly IPasswordHasher _passwordHasher;
        private readonly ISessionAdminContext _session;

        public PaidOfflineLoginChannel(
            ISettingsRepository settings,
            IPasswordHasher passwordHasher,
            ISessionAdminContext session)
        {
            _settings = settings;
            _passwordHasher = passwordHasher;
            _session = session;
        }

        public bool CanHandle(bool hasSavedCredentials, bool hasInternet)
        {
            // Chosen only when both flags are false; with internet or with saved credentials, this
            // channel declines.
            return !hasInternet && !hasSavedCredentials;
        }

        public Task<MOResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            _settings.Set("userid", email);
            // Only the hash produced by the hasher is stored, never the plain password.
            _settings.Set("password", _passwordHasher.HashPassword(password));
            _session.SetAdminEmail(email);
            return Task.FromResult(MOResult.Ok("Success"));
        }
    }
}
