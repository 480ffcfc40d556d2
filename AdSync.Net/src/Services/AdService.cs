/*
 * Gives one entry point for Active Directory user, group and connection operations by forwarding
 * each call to one of two injected collaborators. Lookups, listings, connection tests on the read
 * side and attribute discovery go to the reader. Creates, updates, deletes, enable switches,
 * password resets and membership changes go to the writer. Each method awaits that call with the
 * same arguments and cancellation token and returns its result unchanged, so exceptions and
 * cancellation reach the caller as the collaborator raised them. The class keeps no state beyond
 * the two references set in the constructor, and its methods need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;

namespace AdSync.Net.Services
{
    /// <summary>
    /// High-level service for Active Directory operations.
    /// Combines IAdReader and IAdWriter functionality following SOLID principles.
    /// </summary>
    public class AdService
    {
        /// <summary>
        /// Assigned once in the constructor and never null afterwards; every read-side method
        /// forwards here.
        /// </summary>
        private readonly IAdReader _adReader;
        /// <summary>
        /// Assigned once in the constructor and never null afterwards; every write-side method
        /// forwards here.
        /// </summary>
        private readonly IAdWriter _adWriter;

        public AdService(IAdReader adReader, IAdWriter adWriter)
        {
            // Rejecting null here lets every forwarding method dereference the fields without its
            // own guard.
            _adReader = adReader ?? throw new ArgumentNullException(nameof(adReader));
            _adWriter = adWriter ?? throw new ArgumentNullException(nameof(adWriter));
        }

        #region User Reading Operations

        public async Task<AdUser> GetUserByIdAsync(string userId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetUserByIdAsync(userId, cancellationToken);
        }

        public async Task<AdUser> GetUserByUsernameAsync(string username, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetUserByUsernameAsync(username, cancellationToken);
        }

        /// <summary>
        /// The mapping dictionary goes to the reader untouched; this class neither validates nor
        /// copies it.
        /// </summary>
        public async Task<IEnumerable<AdUser>> GetUsersAsync(Dictionary<string, string> attributeMappings, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetUsersAsync(attributeMappings, cancellationToken);
        }

        /// <summary>
        /// The since value is passed as given, so any time-zone handling of the DateTime is left to
        /// the reader.
        /// </summary>
        public async Task<IEnumerable<AdUser>> GetUsersAsync(DateTime since, Dictionary<string, string> attributeMappings, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetUsersAsync(since, attributeMappings, cancellationToken);
        }

        /// <summary>
        /// Unlike the overload above, this one also forwards a mapping dictionary to the reader.
        /// </summary>
        public async Task<AdUser> GetUserByUsernameAsync(string username, Dictionary<string, string> attributeMappings, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetUserByUsernameAsync(username, attributeMappings, cancellationToken);
        }


        #endregion

        #region User Writing Operations

        public async Task<AdUser> CreateUserAsync(AdUser user, string password, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.CreateUserAsync(user, password, cancellationToken);
        }

        public async Task<AdUser> UpdateUserAsync(AdUser user, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.UpdateUserAsync(user, cancellationToken);
        }

        public async Task<bool> DeleteUserAsync(string userId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.DeleteUserAsync(userId, cancellationToken);
        }

        public async Task<bool> SetUserEnabledAsync(string userId, bool enabled, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.SetUserEnabledAsync(userId, enabled, cancellationToken);
        }

        /// <summary>
        /// When the caller omits mustChangePassword, true is what reaches the writer.
        /// </summary>
        public async Task<bool> ResetUserPasswordAsync(string userId, string newPassword, bool mustChangePassword = true, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.ResetUserPasswordAsync(userId, newPassword, mustChangePassword, cancellationToken);
        }

        /// <summary>
        /// Takes the user first and the group second, the reverse of AddGroupMemberAsync below, so
        /// swapping the arguments silently targets the wrong objects.
        /// </summary>
        public async Task<bool> AddUserToGroupAsync(string userId, string groupId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.AddUserToGroupAsync(userId, groupId, cancellationToken);
        }

        /// <summary>
        /// Same argument order as AddUserToGroupAsync: user first, then group.
        /// </summary>
        public async Task<bool> RemoveUserFromGroupAsync(string userId, string groupId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.RemoveUserFromGroupAsync(userId, groupId, cancellationToken);
        }

        #endregion

        #region Group Operations

        public async Task<IEnumerable<AdGroup>> GetGroupsAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetGroupsAsync(cancellationToken);
        }

        public async Task<IEnumerable<AdGroup>> GetGroupsAsync(DateTime since, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetGroupsAsync(since, cancellationToken);
        }

        public async Task<AdGroup> GetGroupByIdAsync(string groupId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetGroupByIdAsync(groupId, cancellationToken);
        }

        public async Task<AdGroup> GetGroupByNameAsync(string groupName, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.GetGroupByNameAsync(groupName, cancellationToken);
        }

        public async Task<AdGroup> CreateGroupAsync(AdGroup group, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.CreateGroupAsync(group, cancellationToken);
        }

        public async Task<AdGroup> UpdateGroupAsync(AdGroup group, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.UpdateGroupAsync(group, cancellationToken);
        }

        public async Task<bool> DeleteGroupAsync(string groupId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.DeleteGroupAsync(groupId, cancellationToken);
        }

        /// <summary>
        /// Takes the group first, then the member, the reverse of AddUserToGroupAsync.
        /// </summary>
        public async Task<bool> AddGroupMemberAsync(string groupId, string memberId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.AddGroupMemberAsync(groupId, memberId, cancellationToken);
        }

        public async Task<bool> RemoveGroupMemberAsync(string groupId, string memberId, System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.RemoveGroupMemberAsync(groupId, memberId, cancellationToken);
        }

        #endregion

        #region Connection & Discovery

        /// <summary>
        /// Checks only the reader's connection; a true result says nothing about whether writes
        /// will succeed.
        /// </summary>
        public async Task<bool> TestConnectionAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.TestConnectionAsync(cancellationToken);
        }

        /// <summary>
        /// Separate from TestConnectionAsync because the writer holds its own connection path,
        /// which this call exercises.
        /// </summary>
        public async Task<bool> TestWriteConnectionAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adWriter.TestWriteConnectionAsync(cancellationToken);
        }

        /// <summary>
        /// Attribute discovery is a read operation, so it goes through the reader.
        /// </summary>
        public async Task<AdAttributesResponse> DiscoverAttributesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return await _adReader.DiscoverAttributesAsync(cancellationToken);
        }

        #endregion
    }
}
