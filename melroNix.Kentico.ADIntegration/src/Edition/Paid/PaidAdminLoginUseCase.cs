/*
 * Signs an admin into the paid edition. Credentials saved under "userid" and "password" take
 * priority and are checked locally: the email must match exactly and the password is verified
 * through the hasher. A login channel is chosen only when no complete saved pair exists, and the
 * first registered channel whose CanHandle accepts the current state is used. Exceptions anywhere
 * are logged and become a generic failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.Domain.Results;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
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
            // A null channel list becomes empty, so ExecuteAsync ends with "Unable to sign in."
            // instead of throwing.
            _channels = channels ?? Enumerable.Empty<IAdminLoginChannel>();
            _logger = logger;
        }

        public async Task<MOResult> ExecuteAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            try
            {
                string savedEmail = _settings.Get("userid");
                string savedPasswordHash = _settings.Get("password");
                // Both values must be non-empty. A saved email with a blank hash counts as no
                // saved credentials and goes to the channels.
                bool hasSavedCredentials = !string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPasswordHash);

                if (hasSavedCredentials)
                {
                    if (email == savedEmail && _passwordHasher.VerifyHashedPassword(savedPasswordHash, password))
                    {
                        _session.SetAdminEmail(email);
                        return MOResult.Ok("Success");
                    }

                    return MOResult.Fail("Invalid credentials.");
                }

                bool hasInternet = PluginUtils.HasInternetConnection();

                // hasSavedCredentials is always false here, because the saved-credential branch
                // has already returned. The order of the injected sequence decides which channel
                // wins.
                IAdminLoginChannel channel = _channels.FirstOrDefault(c => c.CanHandle(hasSavedCredentials, hasInternet));
                if (channel == null)
                {
                    return MOResult.Fail("Unable to sign in.");
                }

                return await channel.LoginAsync(email, password, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("Paid admin login failed.", ex);
                return MOResult.Fail("Unable to sign in. Please try again.");
            }
        }
    }
}
