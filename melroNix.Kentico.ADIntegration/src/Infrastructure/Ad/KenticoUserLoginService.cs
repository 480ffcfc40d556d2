/*
 * Signs an existing Kentico user in after an AD login. It looks the user up by username and then
 * by email, copies any non-blank AD email and names onto the Kentico record, saves it, and issues
 * forms authentication. No user is created when none is found. The work runs synchronously and is
 * returned as a completed task, and any exception becomes a generic failure result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CMS.Membership;
using melroNix.Kentico.ADIntegration.Application.Ports;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Ad;

/// <summary>Establishes Kentico forms authentication using the user account.</summary>
public sealed class KenticoUserLoginService : IKenticoUserLoginService
{
    private readonly IPluginLogger _logger;

    public KenticoUserLoginService(IPluginLogger logger) => _logger = logger;

    public Task<KenticoUserLoginResult> SignInFromAdUserAsync(
        string username,
        string email,
        string firstName,
        string lastName,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(username))
            return Task.FromResult(KenticoUserLoginResult.Failed("Username is required for Kentico sign-in."));

        // Only the username is trimmed. A null email or name becomes empty, so the blank checks
        // below treat it as absent.
        username = username.Trim();
        email = email ?? string.Empty;
        firstName = firstName ?? string.Empty;
        lastName = lastName ?? string.Empty;

        try
        {
            _logger?.LogInformation($"[Kentico Login] Sign-in requested for AD-mapped user '{username}'.");

            var existing = UserInfoProvider.GetUserInfo(username);
            // The email lookup is tried only when the username lookup finds nothing and an email
            // is given.
            if (existing == null && !string.IsNullOrWhiteSpace(email))
                existing = UserInfoProvider.GetUserInfo(email);

            if (existing == null)
            {
                _logger?.LogWarning($"[Kentico Login] No Kentico user for '{username}'.");
                return Task.FromResult(
                    KenticoUserLoginResult.Failed(
                        "Kentico user not found. Auto Registration is disabled for Trial."));
            }

            // Keep Kentico profile in sync when the account already exists.
            existing.Email = string.IsNullOrWhiteSpace(email) ? existing.Email : email;
            // A blank AD value keeps the existing Kentico value rather than clearing it.
            existing.FirstName = string.IsNullOrWhiteSpace(firstName) ? existing.FirstName : firstName;
            existing.LastName = string.IsNullOrWhiteSpace(lastName) ? existing.LastName : lastName;
            UserInfoProvider.SetUserInfo(existing);

            // Signs in with the stored user name, which can differ from the AD username when the
            // match came from the email lookup.
            AuthenticationHelper.AuthenticateUser(existing.UserName, true, true);
            _logger?.LogInformation($"[Kentico Login] Signed in Kentico user '{existing.UserName}'.");

            return Task.FromResult(KenticoUserLoginResult.Succeeded());
        }
        catch (Exception ex)
        {
            // The failure is logged with the trimmed username, but the caller gets only a generic
            // message.
            _logger?.LogError($"[Kentico Login] Failed for user: {username}", ex);
            return Task.FromResult(
                KenticoUserLoginResult.Failed("Kentico sign-in failed. Please try again or contact your administrator."));
        }
    }
}
