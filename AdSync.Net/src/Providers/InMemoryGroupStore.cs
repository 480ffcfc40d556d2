/*
 * Keeps directory groups in a thread-safe in-process dictionary keyed by group Id and serves them
 * through the async IGroupStore methods, each finishing synchronously with an already completed
 * task. Create, update and bulk upsert stamp LastModified with UTC now, and that stamp is what
 * GetGroupsNotSyncedSinceAsync filters on.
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
    public class InMemoryGroupStore : IGroupStore
    {
        /// <summary>
        /// Uses the default, case-sensitive string comparer for keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, AdGroup> _groups = new ConcurrentDictionary<string, AdGroup>();

        public Task<IEnumerable<AdGroup>> GetAllGroupsAsync(CancellationToken cancellationToken = default)
        {
            // Copies the values into a list so callers get a snapshot that later writes do not
            // alter.
            return Task.FromResult<IEnumerable<AdGroup>>(_groups.Values.ToList());
        }

        public Task<AdGroup?> GetGroupByAdIdAsync(string adId, CancellationToken cancellationToken = default)
        {
            // Linear scan matching Id ignoring case, while GetGroupByIdAsync needs an exact key: a
            // group stored as "ABC" is found here by "abc" but not there.
            var group = _groups.Values.FirstOrDefault(g => string.Equals(g.Id, adId, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(group);
        }

        public Task<AdGroup?> GetGroupByIdAsync(string id, CancellationToken cancellationToken = default)
        {
            // A missing id leaves group null; a null id makes TryGetValue throw
            // ArgumentNullException.
            _groups.TryGetValue(id, out var group);
            return Task.FromResult(group);
        }

        public Task<AdGroup> CreateGroupAsync(AdGroup group, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(group.Id))
            {
                group.Id = Guid.NewGuid().ToString();
            }
            
            if (!group.CreatedDate.HasValue)
            {
                group.CreatedDate = DateTime.UtcNow;
            }
            
            group.LastModified = DateTime.UtcNow;
            // TryAdd keeps an existing entry with the same Id in place, yet the incoming group is
            // still returned with its new timestamps.
            _groups.TryAdd(group.Id, group);
            
            return Task.FromResult(group);
        }

        public Task<AdGroup> UpdateGroupAsync(AdGroup group, CancellationToken cancellationToken = default)
        {
            group.LastModified = DateTime.UtcNow;
            // Inserts when absent, otherwise replaces the stored object whole.
            _groups.AddOrUpdate(group.Id, group, (key, oldValue) => group);
            return Task.FromResult(group);
        }

        public Task<bool> DeleteGroupAsync(string id, CancellationToken cancellationToken = default)
        {
            // False when no group had that id.
            var result = _groups.TryRemove(id, out _);
            return Task.FromResult(result);
        }

        public Task<IEnumerable<AdGroup>> GetGroupsNotSyncedSinceAsync(DateTime before, CancellationToken cancellationToken = default)
        {
            // Groups never stamped count as stale; the test is strict, so with before at 10:00 a
            // group modified at 09:59 is returned and one at 10:00 is not.
            var result = _groups.Values
                .Where(group => !group.LastModified.HasValue || group.LastModified.Value < before)
                .ToList();
            return Task.FromResult<IEnumerable<AdGroup>>(result);
        }

        public Task<int> BulkUpsertGroupsAsync(IEnumerable<AdGroup> groups, CancellationToken cancellationToken = default)
        {
            int count = 0;
            foreach (var group in groups)
            {
                if (string.IsNullOrEmpty(group.Id))
                {
                    group.Id = Guid.NewGuid().ToString();
                    // A generated Id means a new group, so any CreatedDate it carried is
                    // overwritten.
                    group.CreatedDate = DateTime.UtcNow;
                }
                else if (!_groups.ContainsKey(group.Id) && !group.CreatedDate.HasValue)
                {
                    // Only an unknown Id without a CreatedDate gets one here; for a known Id the
                    // incoming object's CreatedDate is kept as is, since it replaces the stored
                    // one.
                    group.CreatedDate = DateTime.UtcNow;
                }
                
                group.LastModified = DateTime.UtcNow;
                _groups.AddOrUpdate(group.Id, group, (key, oldValue) => group);
                // Counts every item, whether inserted or replaced.
                count++;
            }
            
            return Task.FromResult(count);
        }
    }
}
