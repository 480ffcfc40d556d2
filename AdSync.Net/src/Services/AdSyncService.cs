/*
 * Synchronizes directory users and groups into the application's stores, either fully or only for
 * changes since a timestamp. Each public entry point tests the directory connection, then runs
 * user sync and group sync in that order as the options allow. Any escaping exception is folded
 * into the returned SyncResult and the SyncFailed event instead of being rethrown. Users are
 * matched to store records by a reflected Username and groups by Id, and the results are written
 * in batches of BatchSize through a shared chunking enumerator. Records absent from the directory
 * are deleted only on full passes: full user sync, and full group sync, which a delta with no
 * group timestamp also runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using AdSync.Net.Configuration;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using Microsoft.Extensions.Options;
using System.Reflection;

namespace AdSync.Net.Services
{
    /// <summary>
    /// TAppUser is the store's user type. Only its Username and Id properties are read, by
    /// reflection, so it needs no particular base type.
    /// </summary>
    public class AdSyncService<TAppUser> where TAppUser : class
    {
        private readonly IAdReader _adReader;
        private readonly IUserMapper<TAppUser> _userMapper;
        private readonly IUserStore<TAppUser> _userStore;
        /// <summary>
        /// May be null; both the entry points and the group helpers check it and then skip all
        /// group work.
        /// </summary>
        private readonly IGroupStore _groupStore;
        private readonly AdSyncOptions _options;
        private readonly IAuditLogger _auditLogger;

        public AdSyncService(
            IAdReader adReader,
            IUserMapper<TAppUser> userMapper,
            IUserStore<TAppUser> userStore,
            IOptions<AdSyncOptions> options,
            IAuditLogger auditLogger,
            IGroupStore groupStore = null)
        {
            _adReader = adReader ?? throw new ArgumentNullException(nameof(adReader));
            _userMapper = userMapper ?? throw new ArgumentNullException(nameof(userMapper));
            _userStore = userStore ?? throw new ArgumentNullException(nameof(userStore));
            _groupStore = groupStore;
            // A null options object and a null Value both raise ArgumentNullException. The
            // captured Value is read again on every sync.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _auditLogger = auditLogger;
        }

        /// <summary>
        /// Both events are raised synchronously at the end of a sync. An exception thrown by a
        /// SyncCompleted handler is caught by the same try, which turns the result into a failure
        /// and also raises SyncFailed.
        /// </summary>
        public event EventHandler<SyncResult> SyncCompleted;
        public event EventHandler<Exception> SyncFailed;

        public async Task<SyncResult> SyncAsync(CancellationToken cancellationToken = default)
        {
            // Because the method is async, this exception is placed in the returned task and
            // surfaces when the task is awaited, not at the call itself.
            throw new InvalidOperationException("SyncAsync must be called with explicit attribute mappings. Use SyncAsync(Dictionary<string, string> attributeMappings, CancellationToken) instead.");
        }

        public async Task<SyncResult> SyncAsync(Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            // The result starts as a failure, so any exit before the end of the try leaves
            // IsSuccess false.
            var result = new SyncResult
            {
                StartTime = DateTime.UtcNow,
                IsSuccess = false
            };

            try
            {
                // Test AD connection
                if (!await _adReader.TestConnectionAsync(cancellationToken))
                {
                    // Full sync tags this entry with the Connection operation, while the delta
                    // paths use the overload without one.
                    _auditLogger.Log("Failed to connect to Active Directory", AuditLogStatus.Failure, AuditLogOperation.Connection);
                    throw new InvalidOperationException("Failed to connect to Active Directory");
                }
                // Users are synced before groups, and a throw during user sync skips the group
                // step entirely.
                if (_options.Sync.SyncUsers)
                {
                    await SyncUsersAsync(result, attributeMappings, cancellationToken);
                }

                if (_options.Sync.SyncGroups && _groupStore != null)
                {
                    await SyncGroupsAsync(result, cancellationToken);
                }
                result.IsSuccess = true;
                result.EndTime = DateTime.UtcNow;
                SyncCompleted?.Invoke(this, result);
            }
            catch (Exception ex)
            {
                // Every exception ends here, including OperationCanceledException from the token.
                // Counts gathered so far stay in result, only the message goes into Errors, and
                // the caller gets a result instead of an exception.
                result.IsSuccess = false;
                result.EndTime = DateTime.UtcNow;
                result.Errors.Add(ex.Message);
                SyncFailed?.Invoke(this, ex);
            }
            return result;
        }

        public async Task<SyncResult> DeltaSyncAsync(DateTime since, CancellationToken cancellationToken = default)
        {
            // Like the parameterless SyncAsync, this fails only when the returned task is awaited.
            throw new InvalidOperationException("DeltaSyncAsync must be called with explicit attribute mappings. Use DeltaSyncAsync(DateTime since, Dictionary<string, string> attributeMappings, CancellationToken) instead.");
        }

        public async Task<SyncResult> DeltaSyncAsync(DateTime since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
             var result = new SyncResult
           {
               StartTime = DateTime.UtcNow,
               IsSuccess = false
           };

              try
              {
                    // Test AD connection
                    if (!await _adReader.TestConnectionAsync(cancellationToken))
                    {
                     // With no operation argument, the entry's operation is chosen by the logger;
                     // for DefaultAuditLogger that is the one last given to SetOperation.
                     _auditLogger.Log("Failed to connect to Active Directory", AuditLogStatus.Failure);
                     throw new InvalidOperationException("Failed to connect to Active Directory");
                    }

                    if (_options.Sync.SyncUsers)
                    {
                      // The delta user path never deletes store users, whatever DeleteMissingUsers
                      // says.
                      await DeltaSyncUsersAsync(result, since, attributeMappings, cancellationToken);
                    }

                    if (_options.Sync.SyncGroups && _groupStore != null)
                    {
                       await DeltaSyncGroupsAsync(result, since, cancellationToken);
                    }

                    result.IsSuccess = true;
                    result.EndTime = DateTime.UtcNow;
                    SyncCompleted?.Invoke(this, result);
              }
              catch (Exception ex)
              {
                    result.IsSuccess = false;
                    result.EndTime = DateTime.UtcNow;
                    result.Errors.Add(ex.Message);
                    SyncFailed?.Invoke(this, ex);
              }

             return result;
        }

        // Overload for separate user and group timestamps
        public async Task<SyncResult> DeltaSyncAsync(DateTime userSince, DateTime? groupSince, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            var result = new SyncResult
            {
                StartTime = DateTime.UtcNow,
                IsSuccess = false
            };

              try
              {
                    // Test AD connection
                    if (!await _adReader.TestConnectionAsync(cancellationToken))
                    {
                     _auditLogger.Log("Failed to connect to Active Directory", AuditLogStatus.Failure);
                     throw new InvalidOperationException("Failed to connect to Active Directory");
                    }

                    if (_options.Sync.SyncUsers)
                    {
                      await DeltaSyncUsersAsync(result, userSince, attributeMappings, cancellationToken);
                    }

                    if (_options.Sync.SyncGroups && _groupStore != null)
                    {
                        // A null group timestamp falls back to a full group sync, which can delete
                        // store groups when DeleteMissingGroups is set.
                        if (groupSince.HasValue)
                        {
                            await DeltaSyncGroupsAsync(result, groupSince.Value, cancellationToken);
                        }
                        else
                        {
                            await SyncGroupsAsync(result, cancellationToken);
                        }
                    }

                    result.IsSuccess = true;
                    result.EndTime = DateTime.UtcNow;
                    SyncCompleted?.Invoke(this, result);
              }
              catch (Exception ex)
              {
                    result.IsSuccess = false;
                    result.EndTime = DateTime.UtcNow;
                    result.Errors.Add(ex.Message);
                    SyncFailed?.Invoke(this, ex);
              }
            return result;
        }

    private async Task SyncUsersAsync(SyncResult result, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken)
    {
        // Get AD users using the attribute mappings
        var adUsers = await _adReader.GetUsersAsync(attributeMappings, cancellationToken);
        // Get existing users from the app
        var existingUsers = await _userStore.GetAllUsersAsync(cancellationToken);
        // Store users with no Username are left out, so they never match, and when usernames
        // repeat the first store user wins. For example, store users A("jo"), B("jo") and C(null)
        // yield one key, "jo", mapped to A.
        var existingUserDict = existingUsers
            .Where(u => !string.IsNullOrEmpty(GetUserName(u)))
            .GroupBy(u => GetUserName(u))
            .ToDictionary(x => x.Key, x => x.First());

        // Process users in batches
        await ProcessUsersInBatches(adUsers, existingUserDict, result, cancellationToken);

        // Handle missing users if configured
        if (_options.Sync.DeleteMissingUsers)
        {
            _auditLogger.Log($"Initiating deletion of missing users", AuditLogStatus.Success);
            // Missing users are judged against the full directory list just processed, not against
            // the filtered dictionary.
            await HandleMissingUsers(adUsers, existingUsers, result, cancellationToken);
            _auditLogger.Log($"Missing users operation completed successfully", AuditLogStatus.Success);
        }

       _auditLogger.Log($"All users processed successfully", AuditLogStatus.Success);
    }

    private async Task DeltaSyncUsersAsync(SyncResult result, DateTime since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken)
    {    
        // Get AD users changed since the given time
        var adUsers = await _adReader.GetUsersAsync(since, attributeMappings, cancellationToken);
        // Track the usernames of the changed AD users
        var changedUserNames = new HashSet<string>(adUsers.Select(u => u.Username));
        // Get existing users from the app
        var existingUsers = await _userStore.GetAllUsersAsync(cancellationToken);
        // Only store users whose username appears among the changed directory users are
        // candidates. Any changed directory user without a match is created as new. When several
        // store users share a username, only the first is updated, as in a full sync.
        var existingUserDict = existingUsers
            .Where(u => changedUserNames.Contains(GetUserName(u)))
            .GroupBy(u => GetUserName(u))
            .ToDictionary(x => x.Key, x => x.First());
    
        // Process users in batches
        await ProcessUsersInBatches(adUsers, existingUserDict, result, cancellationToken);
         _auditLogger.Log($"Process Users In Batches For Delta Sync", AuditLogStatus.Success);
    }

    private async Task ProcessUsersInBatches(IEnumerable<AdUser> adUsers, Dictionary<string, TAppUser> existingUserDict, 
        SyncResult result, CancellationToken cancellationToken)
    {
        // For example, a BatchSize of 100 and 250 directory users give batches of 100, 100 and 50,
        // so at most three upsert calls are made.
        var userBatches = ChunkEnumerable(adUsers, _options.Sync.BatchSize);
        foreach (var batch in userBatches)
        {
            // Built fresh for each batch, so each upsert call carries only that batch's users.
            var usersToProcess = new Dictionary<AdUser, TAppUser>();
            
            foreach (var adUser in batch)
            {
                try
                {
                    // Get mapped username for this AD user
                    string mappedUsername = GetUserName(adUser);
                    
                    // A directory user with a null or empty username looks up the key "". In a
                    // full sync that key is never present, so such a user is always mapped as new.
                    if (existingUserDict.TryGetValue(mappedUsername, out var existingUser))
                    {
                        // Update existing user
                        if (_userMapper.HasChanges(existingUser, adUser))
                        {
                            // An existing user without changes is counted as processed but is
                            // neither updated nor written.
                            var updatedUser = _userMapper.UpdateFromAdUser(existingUser, adUser);
                            usersToProcess[adUser] = updatedUser;
                            result.UsersUpdated++;
                        }
                    }
                    else
                    {
                        // Create new user
                        var newUser = _userMapper.MapFromAdUser(adUser);
                        usersToProcess[adUser] = newUser;
                        result.UsersAdded++;
                    }
                    
                    // Reached only when mapping succeeded. A throwing mapper leaves every counter
                    // untouched and records a warning instead.
                    result.UsersProcessed++;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Failed to process user {adUser.Id}: {ex.Message}");
                }
            }

            // Bulk upsert users
            if (usersToProcess.Count > 0)
            {
                // A failure here is not caught, so it aborts the whole sync, and this batch's
                // counts have already been added.
                await _userStore.BulkUpsertUsersAsync(new[] { usersToProcess }, cancellationToken);
            }
        }
    }

    private async Task HandleMissingUsers(IEnumerable<AdUser> adUsers, IEnumerable<TAppUser> existingUsers, 
        SyncResult result, CancellationToken cancellationToken)
    {
        // The default comparer is case-sensitive, so a store user "Jo" is deleted even when the
        // directory holds "jo".
        var adUserNames = new HashSet<string>(adUsers.Select(u => u.Username));
        var usersToDelete = existingUsers
            .Where(u => !adUserNames.Contains(GetUserName(u)))
            .ToList();

        foreach (var userToDelete in usersToDelete)
        {
            try
            {
                // Yields an empty string when the user has no readable Id property or its value is
                // null.
                var userId = GetUserId(userToDelete);
                // A user is counted only when the store reports true; a false result is neither
                // logged nor warned about.
                if (await _userStore.DeleteUserAsync(userId, cancellationToken))
                {
                    _auditLogger.Log($"User with ID {userId} deleted successfully", AuditLogStatus.Success); 
                    result.UsersDeleted++;
                }
            }
            catch (Exception ex)
            {
                 // A failed deletion does not stop the loop. The user appears in the message
                 // through its ToString.
                 _auditLogger.Log($"An error occured deleting user {userToDelete}\n {_auditLogger.LogExceptionMessage(ex)}", AuditLogStatus.Failure);
                result.Warnings.Add($"Failed to delete user: {ex.Message}");
            }
        }
    }
    
    private async Task SyncGroupsAsync(SyncResult result, CancellationToken cancellationToken)
    {
        if (_groupStore == null) return;
       
        var adGroups = await _adReader.GetGroupsAsync(cancellationToken);
        var existingGroups = await _groupStore.GetAllGroupsAsync(cancellationToken);
        // Duplicate store Ids make ToDictionary throw ArgumentException, and a null Id throws
        // ArgumentNullException; either one fails the whole sync.
        var existingGroupDict = existingGroups.ToDictionary(g => g.Id, g => g);

        await ProcessGroupsInBatches(adGroups, existingGroupDict, result, cancellationToken);
        _auditLogger.Log($"Process Groups In Batches For Full Sync", AuditLogStatus.Success);
        

        // Handle missing groups if configured
        if (_options.Sync.DeleteMissingGroups)
        {
            // Uses the same directory list that was just upserted, so every group written in this
            // pass is kept.
            await HandleMissingGroups(adGroups, existingGroups, result, cancellationToken);
        }
    }

    private async Task DeltaSyncGroupsAsync(SyncResult result, DateTime since, CancellationToken cancellationToken)
    {
        if (_groupStore == null) return;

        var adGroups = await _adReader.GetGroupsAsync(since, cancellationToken);
        var changedGroupIds= new HashSet<string>(adGroups.Select(g => g.Id));
        var existingGroups = await _groupStore.GetAllGroupsAsync(cancellationToken);
        // Store groups are narrowed by Id, which is what matching uses afterwards, so a group
        // renamed in the directory still matches.
        var existingGroupDict = existingGroups.Where(g=> changedGroupIds.Contains(g.Id)).ToDictionary(g => g.Id, g => g);

        await ProcessGroupsInBatches(adGroups, existingGroupDict, result, cancellationToken);
         _auditLogger.Log($"Process Groups In Batches For Delta Sync", AuditLogStatus.Success);
    }
   
    private async Task ProcessGroupsInBatches(IEnumerable<AdGroup> adGroups, Dictionary<string, AdGroup> existingGroupDict, 
        SyncResult result, CancellationToken cancellationToken)
    {
        // Batching follows the same rules as for users, including a trailing partial batch.
        var groupBatches = ChunkEnumerable(adGroups, _options.Sync.BatchSize);
        foreach (var batch in groupBatches)
        {
            var groupsToProcess = new List<AdGroup>();
            
            foreach (var adGroup in batch)
            {
                try
                {
                    // Every directory group is written, changed or not. A match only copies the
                    // store's CreatedDate onto the directory object before the upsert.
                    if (existingGroupDict.TryGetValue(adGroup.Id, out var existingGroup))
                    {
                        // Update existing group but preserve CreatedDate
                        adGroup.CreatedDate = existingGroup.CreatedDate;
                        groupsToProcess.Add(adGroup);
                        result.GroupsUpdated++;
                    }
                    else
                    {
                        // Create new group
                        groupsToProcess.Add(adGroup);
                        result.GroupsAdded++;
                    }
                    
                    // Counts every directory group handled, so after a clean batch it equals added
                    // plus updated.
                    result.GroupsProcessed++;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Failed to process group {adGroup.Id}: {ex.Message}");
                }
            }

            // Bulk upsert groups
            if (groupsToProcess.Count > 0)
            {
                // As with users, a store failure here is not caught and ends the sync.
                await _groupStore.BulkUpsertGroupsAsync(groupsToProcess, cancellationToken);
            }
        }
    }

    private async Task HandleMissingGroups(IEnumerable<AdGroup> adGroups, IEnumerable<AdGroup> existingGroups, 
        SyncResult result, CancellationToken cancellationToken)
    {
        // Missing groups are judged by Id, as updates match, so a renamed group is kept.
        var adGroupIds = new HashSet<string>(adGroups.Select(g => g.Id));
        var groupsToDelete = existingGroups
            .Where(g => !adGroupIds.Contains(g.Id))
            .ToList();

        foreach (var groupToDelete in groupsToDelete)
        {
            try
            {
                // As with users, only a true result from the store is counted.
                if (await _groupStore.DeleteGroupAsync(groupToDelete.Id, cancellationToken))
                {
                    result.GroupsDeleted++;
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"Failed to delete group: {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// Looks up a public property named exactly "Username" on the declared type TAppUser, not the
    /// runtime type; a missing property or a null value gives an empty string. If TAppUser has no
    /// such property, every store user is excluded from matching in a full sync, so each directory
    /// user is mapped as new.
    /// </summary>
    private static string GetUserName(TAppUser user)
    {
        // Try to find Username property (case-sensitive)
        var prop = typeof(TAppUser).GetProperty("Username");
        if (prop != null)
        {
            var val = prop.GetValue(user);
            if (val != null) return val.ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Overload resolution picks this version for AdUser arguments; a null Username is normalized
    /// to an empty string to match the store-side helper.
    /// </summary>
    private static string GetUserName(AdUser adUser) 
    {
        return adUser.Username ?? string.Empty;
    }

    /// <summary>
    /// Reflection looks up the "Id" property, ignoring case as the user store does, on the runtime
    /// type. If it is absent or null, the result is an empty string.
    /// </summary>
    private static string GetUserId(TAppUser user)
    {
        return user.GetType().GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(user)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// All chunks share one enumerator, so each chunk must be fully read before the next is
    /// requested; otherwise the outer MoveNext skips its unread items. The batch loops above read
    /// each batch completely with foreach before moving on.
    /// </summary>
    private static IEnumerable<IEnumerable<T>> ChunkEnumerable<T>(IEnumerable<T> source, int chunkSize)
    {
        using var enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
        {
            yield return GetChunk(enumerator, chunkSize);
        }
    }

    /// <summary>
    /// The outer MoveNext has already positioned the enumerator, so the first item is yielded
    /// without advancing. Because the loop is a do-while, every chunk holds at least one item. For
    /// example, a chunkSize of 0 yields one item per chunk, and a chunkSize of 3 stops after the
    /// third item without advancing, leaving the next item for the outer MoveNext.
    /// </summary>
    private static IEnumerable<T> GetChunk<T>(IEnumerator<T> enumerator, int chunkSize)
    {
        var count = 0;
        do
        {
            yield return enumerator.Current;
            count++;
        }
        while (count < chunkSize && enumerator.MoveNext());
    }
}
}
