/*
 * Declares the directory write operations: creating, updating and deleting users and groups,
 * enabling or disabling users, resetting passwords, and changing membership from either side.
 * Create and update calls return the stored object, and the rest return a bool for success. Every
 * call takes an optional cancellation token. Membership can be changed by user id plus group id,
 * or by group id plus member id.
 */
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Models;

namespace AdSync.Net.Interfaces
{
    /// <summary>Writes users and groups to the directory. Ids are objectGUID strings.</summary>
    public interface IAdWriter
    {
        Task<AdUser> CreateUserAsync(AdUser user, string password, CancellationToken cancellationToken = default);
        Task<AdUser> UpdateUserAsync(AdUser user, CancellationToken cancellationToken = default);
        Task<bool> DeleteUserAsync(string userId, CancellationToken cancellationToken = default);
        Task<bool> SetUserEnabledAsync(string userId, bool enabled, CancellationToken cancellationToken = default);
        /// <summary>
        /// mustChangePassword defaults to true, so a caller must pass false explicitly to leave
        /// that flag off.
        /// </summary>
        Task<bool> ResetUserPasswordAsync(string userId, string newPassword, bool mustChangePassword = true, CancellationToken cancellationToken = default);
        Task<bool> AddUserToGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default);
        Task<bool> RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default);
        Task<AdGroup> CreateGroupAsync(AdGroup group, CancellationToken cancellationToken = default);
        Task<AdGroup> UpdateGroupAsync(AdGroup group, CancellationToken cancellationToken = default);
        Task<bool> DeleteGroupAsync(string groupId, CancellationToken cancellationToken = default);
        Task<bool> AddGroupMemberAsync(string groupId, string memberId, CancellationToken cancellationToken = default);
        Task<bool> RemoveGroupMemberAsync(string groupId, string memberId, CancellationToken cancellationToken = default);
        Task<bool> TestWriteConnectionAsync(CancellationToken cancellationToken = default);
    }
}
