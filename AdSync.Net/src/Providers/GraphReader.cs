/*
 * Builds one MSAL confidential client from the Graph section of the AdSync options and uses it to
 * get app-only tokens for the Graph .default scope through the client-credentials flow.
 * TestConnectionAsync turns the outcome of a token request into true or false, while
 * GetAccessTokenAsync returns the token string and lets MSAL errors reach the caller. Both token
 * paths go through the same client instance, so they share its token cache. The other IAdReader
 * members throw NotImplementedException; some are explicit interface implementations and some are
 * public on the class.
 */
using AdSync.Net.Configuration;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AdSync.Net.Providers
{
    /// <summary>
    /// Microsoft Graph implementation of IAdReader for .NET Framework 4.8
    /// </summary>
    public class GraphReader : IAdReader
    {
        /// <summary>
        /// Only the Graph section is held, and ClientId, ClientSecret and TenantId are read once
        /// while the client is built, so changing them afterwards does not affect the token
        /// requests.
        /// </summary>
        private readonly GraphConnectionOptions _options;
        /// <summary>
        /// Built once in the constructor, never replaced, and shared by TestConnectionAsync and
        /// GetAccessTokenAsync.
        /// </summary>
        private readonly IConfidentialClientApplication _app;

        /// <summary>
        /// Only the Graph connection settings are kept. A missing options object, Connection
        /// section or Graph section all throw ArgumentNullException naming options.
        /// </summary>
        public GraphReader(IOptions<AdSyncOptions> options)
        {
            // The null check runs before the builder, so no client is created when the settings
            // are missing.
            _options = options?.Value?.Connection?.Graph ?? 
                throw new ArgumentNullException(nameof(options));

            // One confidential client is built per reader and reused, so MSAL's in-memory app
            // token cache for this instance can serve repeated token requests.
            _app = ConfidentialClientApplicationBuilder
                .Create(_options.ClientId)
                .WithClientSecret(_options.ClientSecret)
                .WithAuthority($"https://login.microsoftonline.com/{_options.TenantId}", true)
                .Build();
        }

        /// <summary>
        /// This succeeds once an app-only token is issued, and no Graph call is made. Any failure,
        /// such as a wrong secret, unknown tenant or network error, returns false instead of
        /// throwing.
        /// </summary>
        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The .default scope asks for whatever Graph application permissions the app
                // registration has been granted, and MSAL may answer from its cache without
                // calling the token endpoint.
                var result = await _app
                    .AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                    .ExecuteAsync(cancellationToken);

                // A result with a null or empty token counts as a failed connection.
                return !string.IsNullOrEmpty(result.AccessToken);
            }
            catch (Exception)
            {
                // This catch also takes OperationCanceledException, so a cancelled test returns
                // false instead of throwing.
                return false;
            }
        }

        /// <summary>
        /// Uses the same scope and client as TestConnectionAsync but takes no cancellation token,
        /// and MSAL exceptions reach the caller instead of becoming false.
        /// </summary>
        private async Task<string> GetAccessTokenAsync()
        {
            var result = await _app
                .AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" })
                .ExecuteAsync();

            return result.AccessToken;
        }

        /// <summary>
        /// Explicit implementation, so this parameterless overload is visible only through an
        /// IAdReader reference, and the public GetGroupsAsync(DateTime) overload is the one seen on
        /// the class. The method is not async, so the exception is thrown at the call itself.
        /// </summary>
        Task<IEnumerable<AdGroup>> IAdReader.GetGroupsAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Likewise reachable only as IAdReader, and the public overload that takes attribute
        /// mappings is a separate method.
        /// </summary>
        Task<AdUser?> IAdReader.GetUserByUsernameAsync(string username, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<AdGroup?> GetGroupByNameAsync(string groupName, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        Task<AdAttributesResponse> IAdReader.DiscoverAttributesAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        Task<AdUser?> IAdReader.AuthenticateAndGetUserAsync(string username, string password, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        Task<AdUser?> IAdReader.AuthenticateAndGetUserAsync(string username, string password, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
        public Task<string> GetBaseDnOfAdAsync()
        {
            throw new NotImplementedException();
        }

        public Task<List<string>> GetOusOfAdAsync()
        {
            throw new NotImplementedException();
        }

        // Graph operations that are not yet fully implemented
        public async Task<AdGroup?> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken = default)
        {
            // Because the method is async, the exception is stored in the returned task and
            // surfaces only when the task is awaited.
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }

        public async Task<IEnumerable<AdGroup>> GetGroupsAsync(DateTime since, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }

        public async Task<AdUser?> GetUserByIdAsync(string userId, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }

        public async Task<AdUser?> GetUserByUsernameAsync(string username, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }

        public async Task<IEnumerable<AdUser>> GetUsersAsync(Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }

        public async Task<IEnumerable<AdUser>> GetUsersAsync(DateTime since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Microsoft Graph functionality is not fully implemented for .NET Framework 4.8. Please use LDAP connection type for Active Directory synchronization.");
        }
    }
}
