/*
 * Signs an admin in for the paid edition. Saved credentials in settings take priority and are
 * checked locally. Only when none exist is an IAdminLoginChannel chosen by connectivity. A
 * successful channel saves credentials, so later logins take the local path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.Domain.Results;
using melroNix.Kentico.MFA.Infrastructure.Utils;

namespace melroNix.Kentico.MFA.Edition.Paid
{
    /// <summary>Paid admin login: saved-credential check, then online/offline channels.</summary>
    public sealed class PaidAdminLoginUseCase : IAdminLoginUseCase
    {
        private readonly ISettingsRepository _settings;
        private readonly IPasswordHasher _passwordHasher;
        private readonly ISessionAdminContext _session;
        private readonly IEnumerable<IAdminLoginChannel> _channels;
        private readonly IPluginLogger _logger;

        public PaidAdminLoginUseCase(
            ISettingsRepository settings,
            IPasswordHasher passwordHasher,
            ISessionAdminContext session,
            IEnumerable<IAdminLoginChannel> channels,
            IPluginLogger logger)
        {
            _settings = settings;
            _passwordHasher = passwordHasher;
            _session = session;
            // A null channel list becomes empty, so ExecuteAsync then returns "Unable to sign in."
            // instead of throwing.
            _channels = channels ?? Enumerable.Empty<IAdminLoginChannel>();
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            try
            {
                var savedEmail = _settings.Get("userid");
                var savedPasswordHash = _settings.Get("password");
                // Both the email and the hash must be non-empty; ChangeAccount clears both to
                // force the channel path.
                var hasSavedCredentials = !string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPasswordHash);
                if (hasSavedCredentials)
                {
                    // The email comparison is exact and case-sensitive: saved "Admin@x" rejects
                    // "admin@x" as invalid credentials, and no channel is tried.
                    if (email == savedEmail && _passwordHasher.VerifyHashedPassword(savedPasswordHash, password))
                    {
                        _session.SetAdminEmail(email);
                        return MOResult.Ok("Success");
                    }

                    return MOResult.Fail("Invalid credentials.");
                }

                var hasInternet = PluginUtils.HasInternetConnection();
                // hasSavedCredentials is always false here. The first channel whose CanHandle
                // accepts the current connectivity wins, so if several would match, registration
                // order decides.
                var channel = _channels.FirstOrDefault(c => c.CanHandle(hasSavedCredentials, hasInternet));
                if (channel == null)
                {
                    return MOResult.Fail("Unable to sign in.");
                }

                return await channel.LoginAsync(email, password, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any exception, including one from a channel, is logged and turned into a generic
                // failure.
                _logger.LogError("Paid admin login failed.", exception);
                return MOResult.Fail("Unable to sign in. Please try again.");
            }
        }
    }
}
