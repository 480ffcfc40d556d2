using System;
using System.DirectoryServices.Protocols;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using AdSync.Net.Interfaces;
using AdSync.Net.Configuration;
using System.Text;
using System.Linq;
using AdSync.Net.Utilities;

namespace AdSync.Net.Providers
{
    /// <summary>
    /// LDAP implementation of the IAdWriter interface.
    /// </summary>
    public class LdapWriter : IAdWriter
    {
        private readonly LdapConnectionOptions _options;
        /// <summary>
        /// When no manager is passed, a new LdapConnectionManager is created for this writer only.
        /// </summary>
        private readonly ILdapConnectionManager _connectionManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="LdapWriter"/> class.
        /// </summary>
        /// <param name="options">The directory service options.</param>
        /// <param name="connectionManager">Optional LDAP connection manager.</param>
        public LdapWriter(IOptions<AdSyncOptions> options, ILdapConnectionManager? connectionManager = null)
        {
            // A null options, Value, Connection or Ldap anywhere in the chain throws here. The
            // base DNs filled in below are written onto this object, and every DN and search base
            // later is built from it.
            _options = options?.Value?.Connection?.Ldap ?? throw new ArgumentNullException(nameof(options));
            _connectionManager = connectionManager ?? new LdapConnectionManager();

            // Set default Base DNs if not configured
            if (string.IsNullOrEmpty(_options.UserBaseDn))
            {
                // The lookup opens a connection while the object is being constructed. If it
                // fails, it returns an empty string and UserBaseDn stays empty for this instance.
                _options.UserBaseDn = GetBaseDnOfAd();
            }
            if (string.IsNullOrEmpty(_options.GroupBaseDn))
            {
                // This runs a second, separate lookup. Both base DNs then hold the same naming
                // context, so users and groups are searched from the domain root.
                _options.GroupBaseDn = GetBaseDnOfAd();
            }
        }

        /// <summary>
        /// Creates a new Active Directory user asynchronously.
        /// </summary>
        /// <param name="user">The user to create.</param>
        /// <param name="password">The initial password for the user.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The created user with populated Active Directory properties.</returns>
        public async Task<Models.AdUser> CreateUserAsync(Models.AdUser user, string password, CancellationToken cancellationToken = default)
        {
            // Task.Run only observes the token before the work starts. Once SendRequest is
            // running, cancellation does not interrupt it.
            return await Task.Run(() =>
            {
                // This connection is given back through ReturnConnection in the finally block, not
                // disposed by a using block. It goes back even when the add fails.
                var connection = GetConnection();
                try
                {
                    // For example, Username "jdoe" with UserBaseDn "DC=corp,DC=example" gives
                    // "CN=jdoe,DC=corp,DC=example", with the name escaped as a DN value. The same
                    // DN is later used to read back the GUID.
                    var userDn = $"CN={EscapeDnValue(user.Username)},{_options.UserBaseDn}";
                    var request = new AddRequest(userDn, Array.Empty<DirectoryAttribute>());

                    // Set user attributes
                    request.Attributes.Add(new DirectoryAttribute("objectClass", "user", "person", "organizationalPerson", "top"));
                    request.Attributes.Add(new DirectoryAttribute("cn", user.Username));
                    request.Attributes.Add(new DirectoryAttribute("sAMAccountName", user.Username));
                    // The UPN suffix is whatever UsernameStrategyHelper derives from the user base
                    // DN, so it follows that setting rather than any field of the user.
                    request.Attributes.Add(new DirectoryAttribute("userPrincipalName", $"{user.Username}@{UsernameStrategyHelper.ExtractDomainFromUserBaseDN(_options.UserBaseDn)}"));
                    request.Attributes.Add(new DirectoryAttribute("displayName", user.DisplayName));
                    
                    // Null or empty optional fields are left out of the entry entirely, rather
                    // than sent as empty values.
                    if (!string.IsNullOrEmpty(user.FirstName))
                        request.Attributes.Add(new DirectoryAttribute("givenName", user.FirstName));
                    if (!string.IsNullOrEmpty(user.LastName))
                        request.Attributes.Add(new DirectoryAttribute("sn", user.LastName));
                    if (!string.IsNullOrEmpty(user.Email))
                        request.Attributes.Add(new DirectoryAttribute("mail", user.Email));
                    if (!string.IsNullOrEmpty(user.Department))
                        request.Attributes.Add(new DirectoryAttribute("department", user.Department));
                    if (!string.IsNullOrEmpty(user.Title))
                        request.Attributes.Add(new DirectoryAttribute("title", user.Title));
                    if (!string.IsNullOrEmpty(user.Phone))
                        request.Attributes.Add(new DirectoryAttribute("telephoneNumber", user.Phone));

                    // Set password (must be unicode)
                    if (!string.IsNullOrEmpty(password))
                    {
                        // The directory takes unicodePwd only as the password wrapped in double
                        // quotes and encoded as UTF-16LE, which is what Encoding.Unicode produces.
                        // For example, "abc" becomes the 5 characters "abc" in quotes, which is 10
                        // bytes. When the password is null or empty, no unicodePwd attribute is
                        // sent at all.
                        var passwordBytes = Encoding.Unicode.GetBytes($"\"{password}\"");
                        request.Attributes.Add(new DirectoryAttribute("unicodePwd", passwordBytes));
                    }

                    // Set account control
                    var accountControl = user.IsEnabled ? 0x200 : 0x202; // Normal account : disabled
                    // 0x200 is 512 (normal account) and 0x202 is 514 (normal plus disabled). The
                    // value is written as that decimal string.
                    request.Attributes.Add(new DirectoryAttribute("userAccountControl", accountControl.ToString()));

                    try
                    {
                        // SendRequest throws DirectoryOperationException for a non-success result,
                        // so reaching the next line means the entry exists. The response object
                        // itself is not read.
                        connection.SendRequest(request);
                        
                        // Get the created user's DN and GUID
                        user.Id = GetUserGuidByDn(connection, userDn);
                        user.DistinguishedName = userDn;
                        // These timestamps are local clock values set after the add, not values
                        // read from the directory.
                        user.CreatedDate = DateTime.UtcNow;
                        user.LastModified = DateTime.UtcNow;
                        
                        return user;
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // Only directory result errors are wrapped, with the original kept as the
                        // inner exception. Connection failures such as LdapException propagate
                        // unwrapped.
                        throw new InvalidOperationException($"Failed to create user {user.Username}: {ex.Message}", ex);
                    }
                }
                finally
                {
                    ReturnConnection(connection);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Updates an existing Active Directory user asynchronously.
        /// </summary>
        /// <param name="user">The user to update.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The updated user with refreshed Active Directory properties.</returns>
        public async Task<Models.AdUser> UpdateUserAsync(Models.AdUser user, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // DistinguishedName must already be set on the user. A changed Username does
                    // not rename or move the entry.
                    var modifyRequest = new ModifyRequest(user.DistinguishedName);

                    // Update user attributes
                    if (!string.IsNullOrEmpty(user.DisplayName))
                    {
                        // Replace with one value overwrites whatever the attribute held before.
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "displayName",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.DisplayName);
                        modifyRequest.Modifications.Add(modification);
                    }

                    // Null or empty fields are skipped, so an update can set an attribute but
                    // never clear one.
                    if (!string.IsNullOrEmpty(user.FirstName))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "givenName",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.FirstName);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(user.LastName))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "sn",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.LastName);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(user.Email))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "mail",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.Email);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(user.Department))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "department",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.Department);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(user.Title))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "title",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.Title);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(user.Phone))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "telephoneNumber",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(user.Phone);
                        modifyRequest.Modifications.Add(modification);
                    }

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        user.LastModified = DateTime.UtcNow;
                        return user;
                    }
                    catch (DirectoryOperationException ex)
                    {
                        throw new InvalidOperationException($"Failed to update user {user.Username}: {ex.Message}", ex);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Deletes an Active Directory user asynchronously.
        /// </summary>
        /// <param name="userId">The unique identifier of the user to delete.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the user was deleted successfully; otherwise, false.</returns>
        public async Task<bool> DeleteUserAsync(string userId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find the user's DN by GUID
                    var userDn = GetUserDnById(connection, userId);
                    // An id with no match returns false without sending a delete, the same result
                    // as a rejected delete.
                    if (string.IsNullOrEmpty(userDn))
                        return false;

                    // A plain delete removes a single entry. An entry that still has child entries
                    // is rejected, and the method then returns false.
                    var deleteRequest = new DeleteRequest(userDn);
                    try
                    {
                        connection.SendRequest(deleteRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        // Only directory result errors become false. Connection or bind failures
                        // are not caught and reach the caller.
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Enables or disables an Active Directory user asynchronously.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="enabled">True to enable the user; false to disable the user.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public async Task<bool> SetUserEnabledAsync(string userId, bool enabled, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find the user's DN by GUID
                    var userDn = GetUserDnById(connection, userId);
                    if (string.IsNullOrEmpty(userDn))
                        return false;

                    var modifyRequest = new ModifyRequest(userDn);
                    // Only the disable bit (0x2) of the account's userAccountControl changes; its
                    // other flag bits are kept.
                    var current = (SearchResponse)connection.SendRequest(new SearchRequest(userDn, "(objectClass=*)", SearchScope.Base, "userAccountControl"));
                    var flags = int.Parse(current.Entries[0].Attributes["userAccountControl"][0].ToString());
                    var accountControl = enabled ? flags & ~0x2 : flags | 0x2;

                    var modification = new DirectoryAttributeModification
                    {
                        Name = "userAccountControl",
                        Operation = DirectoryAttributeOperation.Replace
                    };
                    modification.Add(accountControl.ToString());
                    modifyRequest.Modifications.Add(modification);

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Resets an Active Directory user's password asynchronously.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="newPassword">The new password.</param>
        /// <param name="mustChangePassword">Whether the user must change the password at next logon.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public async Task<bool> ResetUserPasswordAsync(string userId, string newPassword, bool mustChangePassword = true, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find the user's DN by GUID
                    var userDn = GetUserDnById(connection, userId);
                    if (string.IsNullOrEmpty(userDn))
                        return false;

                    var modifyRequest = new ModifyRequest(userDn);

                    // Set new password
                    var passwordBytes = Encoding.Unicode.GetBytes($"\"{newPassword}\"");
                    // The value is quoted and UTF-16LE encoded, as in CreateUserAsync. A null
                    // newPassword interpolates to empty, so only the two quote characters are
                    // sent. A single Replace on unicodePwd is the administrative reset form, so
                    // the old password is not needed.
                    var passwordModification = new DirectoryAttributeModification
                    {
                        Name = "unicodePwd",
                        Operation = DirectoryAttributeOperation.Replace
                    };
                    passwordModification.Add(passwordBytes);
                    modifyRequest.Modifications.Add(passwordModification);

                    // Set password change requirement
                    if (mustChangePassword)
                    {
                        var mustChangeModification = new DirectoryAttributeModification
                        {
                            Name = "pwdLastSet",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        mustChangeModification.Add("0"); // 0 means password expired (must change at next logon)
                        modifyRequest.Modifications.Add(mustChangeModification);
                    }

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Adds a user to a group asynchronously.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public async Task<bool> AddUserToGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find DNs for user and group
                    var userDn = GetUserDnById(connection, userId);
                    // The group lookup runs even when the user was not found. Both must resolve
                    // before anything is sent.
                    var groupDn = GetGroupDnById(connection, groupId);
                    
                    if (string.IsNullOrEmpty(userDn) || string.IsNullOrEmpty(groupDn))
                        return false;

                    // Membership is held in the group's member attribute, so the request targets
                    // the group DN with the user DN as the value.
                    var modifyRequest = new ModifyRequest(groupDn);
                    var modification = new DirectoryAttributeModification
                    {
                        Name = "member",
                        Operation = DirectoryAttributeOperation.Add
                    };
                    // Adding a DN that is already a member, or removing one that is not, makes the
                    // directory answer with an error result. That surfaces as
                    // DirectoryOperationException and the method returns false.
                    modification.Add(userDn);
                    modifyRequest.Modifications.Add(modification);

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Removes a user from a group asynchronously.
        /// </summary>
        /// <param name="userId">The unique identifier of the user.</param>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public async Task<bool> RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find DNs for user and group
                    var userDn = GetUserDnById(connection, userId);
                    var groupDn = GetGroupDnById(connection, groupId);
                    
                    if (string.IsNullOrEmpty(userDn) || string.IsNullOrEmpty(groupDn))
                        return false;

                    var modifyRequest = new ModifyRequest(groupDn);
                    var modification = new DirectoryAttributeModification
                    {
                        Name = "member",
                        Operation = DirectoryAttributeOperation.Delete
                    };
                    modification.Add(userDn);
                    modifyRequest.Modifications.Add(modification);

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Creates a new Active Directory group asynchronously.
        /// </summary>
        /// <param name="group">The group to create.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The created group with populated Active Directory properties.</returns>
        public async Task<Models.AdGroup> CreateGroupAsync(Models.AdGroup group, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // The group DN is built the same way as a user DN, but under GroupBaseDn.
                    // sAMAccountName below reuses the same Name.
                    var groupDn = $"CN={EscapeDnValue(group.Name)},{_options.GroupBaseDn}";
                    var request = new AddRequest(groupDn, Array.Empty<DirectoryAttribute>());

                    // Set group attributes
                    request.Attributes.Add(new DirectoryAttribute("objectClass", "group", "top"));
                    request.Attributes.Add(new DirectoryAttribute("cn", group.Name));
                    request.Attributes.Add(new DirectoryAttribute("sAMAccountName", group.Name));
                    
                    if (!string.IsNullOrEmpty(group.DisplayName))
                        request.Attributes.Add(new DirectoryAttribute("displayName", group.DisplayName));
                    if (!string.IsNullOrEmpty(group.Description))
                        request.Attributes.Add(new DirectoryAttribute("description", group.Description));
                    if (!string.IsNullOrEmpty(group.Email))
                        request.Attributes.Add(new DirectoryAttribute("mail", group.Email));

                    // Set group type
                    var groupType = group.GroupType?.ToLower() == "distribution" ? 0x00000002 : unchecked((int)0x80000002); // Distribution : Security
                    // Distribution is 0x2 (global scope). Security is 0x80000002, the global scope
                    // plus the security-enabled bit. The unchecked cast makes that -2147483646,
                    // and the value is sent as that signed decimal string. Any GroupType other
                    // than "distribution", compared case-insensitively, and null both give a
                    // security group.
                    request.Attributes.Add(new DirectoryAttribute("groupType", groupType.ToString()));

                    try
                    {
                        connection.SendRequest(request);
                        
                        // Get the created group's DN and GUID
                        group.Id = GetGroupGuidByDn(connection, groupDn);
                        group.DistinguishedName = groupDn;
                        group.CreatedDate = DateTime.UtcNow;
                        group.LastModified = DateTime.UtcNow;
                        
                        return group;
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // Create failures surface as DirectoryOperationException, while
                        // UpdateGroupAsync wraps them in InvalidOperationException. Callers
                        // handling both methods must catch both types.
                        throw new DirectoryOperationException($"Failed to create group {group.Name}: {ex.Message}", ex);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Updates an existing Active Directory group asynchronously.
        /// </summary>
        /// <param name="group">The group to update.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>The updated group with refreshed Active Directory properties.</returns>
        public async Task<Models.AdGroup> UpdateGroupAsync(Models.AdGroup group, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // DistinguishedName must already be set on the group. Name is used only in the
                    // error message.
                    var modifyRequest = new ModifyRequest(group.DistinguishedName);

                    // Update group attributes
                    if (!string.IsNullOrEmpty(group.DisplayName))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "displayName",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(group.DisplayName);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(group.Description))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "description",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(group.Description);
                        modifyRequest.Modifications.Add(modification);
                    }

                    if (!string.IsNullOrEmpty(group.Email))
                    {
                        var modification = new DirectoryAttributeModification
                        {
                            Name = "mail",
                            Operation = DirectoryAttributeOperation.Replace
                        };
                        modification.Add(group.Email);
                        modifyRequest.Modifications.Add(modification);
                    }

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        group.LastModified = DateTime.UtcNow;
                        return group;
                    }
                    catch (DirectoryOperationException ex)
                    {
                        throw new InvalidOperationException($"Failed to update group {group.Name}: {ex.Message}", ex);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Deletes an Active Directory group asynchronously.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group to delete.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the group was deleted successfully; otherwise, false.</returns>
        public async Task<bool> DeleteGroupAsync(string groupId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find the group's DN by GUID
                    var groupDn = GetGroupDnById(connection, groupId);
                    if (string.IsNullOrEmpty(groupDn))
                        return false;

                    var deleteRequest = new DeleteRequest(groupDn);
                    try
                    {
                        connection.SendRequest(deleteRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Adds a member to an Active Directory group asynchronously.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="memberId">The unique identifier of the member to add.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the member was added successfully; otherwise, false.</returns>
        public async Task<bool> AddGroupMemberAsync(string groupId, string memberId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find DNs for group and member (try user first, then group)
                    var groupDn = GetGroupDnById(connection, groupId);
                    // The member id is looked up as a user first, under UserBaseDn, and only then
                    // as a group under GroupBaseDn. The first DN found is the one added, so a
                    // group id that also matches under the user base resolves there.
                    var memberDn = GetUserDnById(connection, memberId);
                    if (string.IsNullOrEmpty(memberDn))
                        memberDn = GetGroupDnById(connection, memberId);
                    
                    if (string.IsNullOrEmpty(groupDn) || string.IsNullOrEmpty(memberDn))
                        return false;

                    var modifyRequest = new ModifyRequest(groupDn);
                    var modification = new DirectoryAttributeModification
                    {
                        Name = "member",
                        Operation = DirectoryAttributeOperation.Add
                    };
                    modification.Add(memberDn);
                    modifyRequest.Modifications.Add(modification);

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Removes a member from an Active Directory group asynchronously.
        /// </summary>
        /// <param name="groupId">The unique identifier of the group.</param>
        /// <param name="memberId">The unique identifier of the member to remove.</param>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the member was removed successfully; otherwise, false.</returns>
        public async Task<bool> RemoveGroupMemberAsync(string groupId, string memberId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                using (var connection = GetConnection())
                {
                    connection.Bind();

                    // Find DNs for group and member (try user first, then group)
                    var groupDn = GetGroupDnById(connection, groupId);
                    // The member lookup order is the same as in AddGroupMemberAsync: user base
                    // first, then group base. The first match is the DN removed.
                    var memberDn = GetUserDnById(connection, memberId);
                    if (string.IsNullOrEmpty(memberDn))
                        memberDn = GetGroupDnById(connection, memberId);
                    
                    if (string.IsNullOrEmpty(groupDn) || string.IsNullOrEmpty(memberDn))
                        return false;

                    var modifyRequest = new ModifyRequest(groupDn);
                    var modification = new DirectoryAttributeModification
                    {
                        Name = "member",
                        Operation = DirectoryAttributeOperation.Delete
                    };
                    modification.Add(memberDn);
                    modifyRequest.Modifications.Add(modification);

                    try
                    {
                        connection.SendRequest(modifyRequest);
                        return true;
                    }
                    catch (DirectoryOperationException)
                    {
                        return false;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Tests the write connection to the directory service asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A token to cancel the operation.</param>
        /// <returns>True if the connection is successful; otherwise, false.</returns>
        public async Task<bool> TestWriteConnectionAsync(CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var connection = GetConnection())
                    {
                        connection.Bind();
                        // A base search on the empty DN reads the root entry. It succeeds only if
                        // the bind worked and the server returned that entry.
                        var searchRequest = new SearchRequest("", "(objectClass=*)", SearchScope.Base);
                        var response = (SearchResponse)connection.SendRequest(searchRequest);
                        // A null response or null entries make the comparison false instead of
                        // throwing.
                        return response?.Entries?.Count > 0;
                    }
                }
                catch (Exception)
                {
                    // Every exception, including bind and connection failures, is reported as
                    // false.
                    return false;
                }
            }, cancellationToken);
        }



        #region Helper Methods

        /// <summary>
        /// Gets a connection from the connection manager.
        /// </summary>
        /// <returns>The LDAP connection.</returns>
        private LdapConnection GetConnection()
        {
            // Each call passes the current options, including any base DNs filled in during
            // construction.
            return _connectionManager.GetConnection(_options);
        }

        /// <summary>
        /// Returns the connection to the connection manager.
        /// </summary>
        /// <param name="connection">The LDAP connection to return.</param>
        private void ReturnConnection(LdapConnection connection)
        {
            _connectionManager.ReturnConnection(connection, _options);
        }

        /// <summary>
        /// Gets the user's distinguished name by its object GUID.
        /// </summary>
        private string GetUserDnById(LdapConnection connection, string userId)
        {
            // The search runs over the subtree of UserBaseDn, so objects outside that base are
            // never found.
            var searchRequest = new SearchRequest(
                _options.UserBaseDn,
                $"(objectGUID={ConvertGuidToLdapFormat(userId)})",
                SearchScope.Subtree);
            searchRequest.Attributes.Add("distinguishedName");

            try
            {
                var response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response?.Entries?.Count > 0)
                {
                    // Only the first entry is used. An empty string means "not found", and callers
                    // test for it with IsNullOrEmpty.
                    return response.Entries[0].Attributes["distinguishedName"]?[0]?.ToString() ?? string.Empty;
                }
            }
            catch (DirectoryOperationException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the group's distinguished name by its object GUID.
        /// </summary>
        private string GetGroupDnById(LdapConnection connection, string groupId)
        {
            var searchRequest = new SearchRequest(
                _options.GroupBaseDn,
                $"(objectGUID={ConvertGuidToLdapFormat(groupId)})",
                SearchScope.Subtree);
            searchRequest.Attributes.Add("distinguishedName");

            try
            {
                var response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response?.Entries?.Count > 0)
                {
                    // Same contract as GetUserDnById: the first entry's DN, or an empty string
                    // when nothing matches or the directory rejects the search.
                    return response.Entries[0].Attributes["distinguishedName"]?[0]?.ToString() ?? string.Empty;
                }
            }
            catch (DirectoryOperationException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the user's GUID by its distinguished name, or an empty string when the directory
        /// does not return it.
        /// </summary>
        private string GetUserGuidByDn(LdapConnection connection, string dn)
        {
            var searchRequest = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base);
            searchRequest.Attributes.Add("objectGUID");

            try
            {
                var response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response?.Entries?.Count > 0)
                {
                    // new Guid(byte[]) reads the bytes in the same order ToByteArray writes them.
                    // The string returned here therefore round-trips through
                    // ConvertGuidToLdapFormat back to the same search value.
                    var guidBytes = (byte[])response.Entries[0].Attributes["objectGUID"]?[0];
                    return new Guid(guidBytes).ToString();
                }
            }
            catch (DirectoryOperationException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the group's GUID by its distinguished name, or an empty string when the directory
        /// does not return it.
        /// </summary>
        private string GetGroupGuidByDn(LdapConnection connection, string dn)
        {
            var searchRequest = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base);
            searchRequest.Attributes.Add("objectGUID");

            try
            {
                var response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response?.Entries?.Count > 0)
                {
                    var guidBytes = (byte[])response.Entries[0].Attributes["objectGUID"]?[0];
                    return new Guid(guidBytes).ToString();
                }
            }
            catch (DirectoryOperationException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts a GUID string to LDAP format for searching.
        /// </summary>
        private string ConvertGuidToLdapFormat(string guidString)
        {
            if (Guid.TryParse(guidString, out var guid))
            {
                // ToByteArray writes the first three GUID fields little-endian, which matches how
                // objectGUID is stored. For example, 00112233-4455-6677-8899-aabbccddeeff becomes
                // the bytes 33 22 11 00 55 44 77 66 88 99 AA BB CC DD EE FF.
                var bytes = guid.ToByteArray();
                var sb = new StringBuilder();
                foreach (var b in bytes)
                {
                    // Each byte is written as a backslash followed by two hex digits, so a GUID
                    // yields 16 escaped bytes (48 characters) that the filter matches as a binary
                    // value.
                    sb.Append($"\\{b:X2}");
                }
                return sb.ToString();
            }
            // A non-GUID id is escaped so it stays a single literal value inside the objectGUID
            // filter.
            return EscapeLdapFilterValue(guidString);
        }

        /// <summary>
        /// Escapes the special characters of a value used in an LDAP filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    // These are the characters an LDAP filter value must escape. For example,
                    // "a*b" becomes "a\2ab". Each character is handled once, so escaping the
                    // backslash cannot double-escape the others.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes a name for use as an RDN value (RFC 4514), so that a name such as "Doe, John"
        /// stays one value of the DN.
        /// </summary>
        private static string EscapeDnValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if ("\"+,;<>\\\0".IndexOf(c) >= 0 || (c == '#' && i == 0) || (c == ' ' && (i == 0 || i == value.Length - 1)))
                    sb.Append('\\');
                sb.Append(c == '\0' ? "00" : c.ToString());
            }
            return sb.ToString();
        }

        
        /// <summary>
        /// This reads defaultNamingContext from the root entry, found with an empty DN and base
        /// scope. Any failure, including a missing attribute whose indexer throws, ends in the
        /// catch block and yields an empty string.
        /// </summary>
        private string GetBaseDnOfAd()
        {
            LdapConnection? connection = null;
            try
            {
                // Get a connection
                connection = _connectionManager.GetConnection(_options);

                // Build the search request: a base-scope search on the empty DN
                var searchRequest = new SearchRequest(
                    distinguishedName: "",                     // the empty DN is the root entry
                    ldapFilter: "(objectClass=*)",            // matches any entry
                    searchScope: SearchScope.Base,            // base scope: the entry itself
                    attributeList: new[]                      // the attribute to read
                    {
                        "defaultNamingContext"
                    }
                );

                // Initialize the result
                string defaultNamingContext = string.Empty;

                // Send the request and handle the response
                var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);
                // A response without entries leaves the result empty. An entry that lacks the
                // attribute throws on the indexer and is caught below.
                if (searchResponse != null && searchResponse.Entries.Count > 0)
                {
                    // Read the attribute straight from the first entry
                    defaultNamingContext = searchResponse.Entries[0].Attributes["defaultNamingContext"][0].ToString();
                }

                return defaultNamingContext;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Release the connection
                if (connection != null)
                {
                    // The connection is handed back to the manager here rather than disposed, and
                    // this happens whether the lookup succeeded or not.
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        #endregion
    }
}
