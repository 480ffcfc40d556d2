using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Models;

namespace AdSync.Net.Interfaces
{
    /// <summary>
    /// Reads users and groups from the directory. Attribute mappings are keyed by the AdUser field
    /// name (Username, Email, ...) with the directory attribute name as value.
    /// </summary>
    public interface IAdReader
    {
        Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
        Task<AdUser> GetUserByIdAsync(string userId, CancellationToken cancellationToken = default);
        Task<AdUser> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default);
        Task<AdUser> GetUserByUsernameAsync(string username, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default);
        Task<IEnumerable<AdUser>> GetUsersAsync(Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default);
        /// <summary>Users whose whenChanged is at or after since.</summary>
        Task<IEnumerable<AdUser>> GetUsersAsync(DateTime since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default);
        Task<IEnumerable<AdGroup>> GetGroupsAsync(CancellationToken cancellationToken = default);
        Task<IEnumerable<AdGroup>> GetGroupsAsync(DateTime since, CancellationToken cancellationToken = default);
        Task<AdGroup> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken = default);
        Task<AdGroup> GetGroupByNameAsync(string groupName, CancellationToken cancellationToken = default);
        Task<AdAttributesResponse> DiscoverAttributesAsync(CancellationToken cancellationToken = default);
        /// <summary>Null when the credentials are refused.</summary>
        Task<AdUser> AuthenticateAndGetUserAsync(string username, string password, CancellationToken cancellationToken = default);
        Task<AdUser> AuthenticateAndGetUserAsync(string username, string password, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default);
        Task<string> GetBaseDnOfAdAsync();
        Task<List<string>> GetOusOfAdAsync();
    }
}
