/*
 * Stores application users in a concurrent dictionary keyed by the string form of each user's Id
 * property. Because TAppUser is only known to be a class, the Id, AdId, CreatedAt, UpdatedAt and
 * sync-time properties are read and written through reflection. The constructor finds Id and AdId
 * once, while the timestamp and sync properties are looked up again on every call. Create, update
 * and bulk upsert all take their key from GetUserId and assign a new GUID when it is empty. A type
 * without a writable Id is therefore stored under a GUID it cannot report, and UpdateUserAsync
 * later skips it. Every method completes synchronously and ignores its cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;

namespace AdSync.Net.Providers
{
    /// <summary>
    /// In-memory implementation of IUserStore for testing and demonstration purposes.
    /// </summary>
    /// <typeparam name="TAppUser">Application user type.</typeparam>
    public class InMemoryUserStore<TAppUser> : IUserStore<TAppUser> where TAppUser : class
    {
        /// <summary>
        /// Keys use the default string comparer, so GetUserByIdAsync matches ids ordinally and
        /// case-sensitively, unlike the AdId lookup.
        /// </summary>
        private readonly ConcurrentDictionary<string, TAppUser> _users = new();
        private readonly System.Reflection.PropertyInfo? _idProperty;
        private readonly System.Reflection.PropertyInfo? _adIdProperty;

        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryUserStore{TAppUser}"/> class.
        /// </summary>
        public InMemoryUserStore()
        {
            // Find ID and AdId properties using reflection
            var properties = typeof(TAppUser).GetProperties();
            // Names match regardless of case, so "ID" or "id" also qualify. If neither property
            // exists, the field stays null.
            _idProperty = properties.FirstOrDefault(p => p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
            _adIdProperty = properties.FirstOrDefault(p => p.Name.Equals("AdId", StringComparison.OrdinalIgnoreCase));
        }

        /// <inheritdoc />
        public Task<IEnumerable<TAppUser>> GetAllUsersAsync(CancellationToken cancellationToken = default)
        {
            // ToList takes a snapshot, so later adds or removes do not change what the caller
            // enumerates.
            return Task.FromResult(_users.Values.ToList().AsEnumerable());
        }

        /// <inheritdoc />
        public Task<TAppUser?> GetUserByAdIdAsync(string adId, CancellationToken cancellationToken = default)
        {
            // Without an AdId property, every lookup returns null.
            if (_adIdProperty == null)
            {
                return Task.FromResult<TAppUser?>(null);
            }

            // This is a linear scan comparing the AdId's ToString case-insensitively, so an AdId
            // of "ABC" matches "abc". A null adId matches a user whose AdId is null. If several
            // users share an AdId, which one is returned depends on dictionary order.
            var user = _users.Values.FirstOrDefault(u =>
            {
                var val = _adIdProperty.GetValue(u);
                return string.Equals(val?.ToString(), adId, StringComparison.OrdinalIgnoreCase);
            });

            return Task.FromResult<TAppUser?>(user);
        }

        /// <inheritdoc />
        public Task<TAppUser?> GetUserByIdAsync(string id, CancellationToken cancellationToken = default)
        {
            _users.TryGetValue(id, out var user);
            return Task.FromResult<TAppUser?>(user);
        }

        /// <inheritdoc />
        public Task<TAppUser> CreateUserAsync(TAppUser user, CancellationToken cancellationToken = default)
        {
            var id = GetUserId(user);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                SetUserId(user, id);
            }

            SetCreatedAt(user);
            SetUpdatedAt(user);
            
            // If the id is already present, TryAdd leaves the stored user in place, and the object
            // returned here is not the one stored.
            _users.TryAdd(id, user);
            return Task.FromResult(user);
        }

        /// <inheritdoc />
        public Task<TAppUser> UpdateUserAsync(TAppUser user, CancellationToken cancellationToken = default)
        {
            var id = GetUserId(user);
            // An empty id returns the user unchanged and unstored. AddOrUpdate also inserts when
            // the id is absent.
            if (!string.IsNullOrEmpty(id))
            {
                SetUpdatedAt(user);
                _users.AddOrUpdate(id, user, (key, oldValue) => user);
            }

            return Task.FromResult(user);
        }

        /// <inheritdoc />
        public Task<bool> DeleteUserAsync(string id, CancellationToken cancellationToken = default)
        {
            var removed = _users.TryRemove(id, out _);
            return Task.FromResult(removed);
        }

        /// <inheritdoc />
        public Task<IEnumerable<TAppUser>> GetUsersNotSyncedSinceAsync(DateTime before, CancellationToken cancellationToken = default)
        {
            // Find properties indicating when sync happened
            var properties = typeof(TAppUser).GetProperties();
            
            // This takes the first property, in the order GetProperties yields, whose name
            // contains "Sync" (case-sensitive) and whose type is DateTime or DateTime?.
            var lastSyncProperty = properties.FirstOrDefault(p => p.Name.Contains("Sync") && 
                                (p.PropertyType == typeof(DateTime?) || p.PropertyType == typeof(DateTime)));
                                
            if (lastSyncProperty == null)
            {
                // Cannot determine sync status, return none
                return Task.FromResult<IEnumerable<TAppUser>>(new List<TAppUser>());
            }

            var stale = _users.Values.Where(user =>
            {
                var val = lastSyncProperty.GetValue(user);
                // A DateTime? with no value boxes to null, so users that were never synced count
                // as stale.
                if (val == null) return true;
                
                // The comparison is strict, so a value exactly equal to before is not stale.
                if (val is DateTime dt) return dt < before;
                if (val is Nullable<DateTime>)
                {
                    var dtn = (DateTime?)val;
                    return !dtn.HasValue || dtn.Value < before;
                }
                
                return false;
            }).ToList();

            return Task.FromResult<IEnumerable<TAppUser>>(stale);
        }

        /// <inheritdoc />
        public Task<int> BulkUpsertUsersAsync(IEnumerable<Dictionary<AdUser, TAppUser>> users, CancellationToken cancellationToken = default)
        {
            // Each processed pair is counted, even when a later pair overwrites the same id.
            int count = 0;
            
            foreach (var batch in users)
            {
                foreach (var kvp in batch)
                {
                    var adUser = kvp.Key;
                    var user = kvp.Value;

                    var id = GetUserId(user);
                    // A generated id or an id not yet stored gets only CreatedAt, and a stored id
                    // gets only UpdatedAt. Unlike CreateUserAsync, new entries here leave
                    // UpdatedAt untouched.
                    if (string.IsNullOrEmpty(id))
                    {
                        id = Guid.NewGuid().ToString();
                        SetUserId(user, id);
                        SetCreatedAt(user);
                    }
                    else if (_users.ContainsKey(id))
                    {
                        SetUpdatedAt(user);
                    }
                    else
                    {
                        SetCreatedAt(user);
                    }

                    // When pairs repeat an id, the last one processed replaces the earlier ones.
                    _users.AddOrUpdate(id, user, (key, oldValue) => user);
                    count++;
                }
            }

            return Task.FromResult(count);
        }

        private string GetUserId(TAppUser user)
        {
            var val = _idProperty?.GetValue(user);
            // Any Id type is converted with ToString, so an int 42 becomes "42", and a missing or
            // null Id becomes an empty string.
            return val?.ToString() ?? string.Empty;
        }

        private void SetUserId(TAppUser user, string id)
        {
            // When there is no writable Id, the generated GUID is used only as the dictionary key.
            if (_idProperty != null && _idProperty.CanWrite)
            {
                _idProperty.SetValue(user, id);
            }
        }

        private void SetCreatedAt(TAppUser user)
        {
            // The property must be exactly DateTime, so a nullable CreatedAt is never set. Times
            // are written in UTC.
            var createdAtProperty = typeof(TAppUser).GetProperties()
                .FirstOrDefault(p => p.Name.Equals("CreatedAt", StringComparison.OrdinalIgnoreCase) && 
                                     p.PropertyType == typeof(DateTime));
            if (createdAtProperty != null && createdAtProperty.CanWrite)
            {
                createdAtProperty.SetValue(user, DateTime.UtcNow);
            }
        }

        private void SetUpdatedAt(TAppUser user)
        {
            // The same rule applies here: only a writable, non-nullable DateTime named UpdatedAt
            // receives the current UTC time.
            var updatedAtProperty = typeof(TAppUser).GetProperties()
                .FirstOrDefault(p => p.Name.Equals("UpdatedAt", StringComparison.OrdinalIgnoreCase) && 
                                     p.PropertyType == typeof(DateTime));
            if (updatedAtProperty != null && updatedAtProperty.CanWrite)
            {
                updatedAtProperty.SetValue(user, DateTime.UtcNow);
            }
        }
    }
}
