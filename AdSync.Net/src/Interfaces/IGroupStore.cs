/*
 * Declares the store that synced groups land in. It can read all groups, delete one by id, and
 * upsert many at once, returning a count.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Models;

namespace AdSync.Net.Interfaces
{
    /// <summary>The application's group store that directory groups are synced into.</summary>
    public interface IGroupStore
    {
        Task<IEnumerable<AdGroup>> GetAllGroupsAsync(CancellationToken cancellationToken = default);
        Task<bool> DeleteGroupAsync(string id, CancellationToken cancellationToken = default);
        Task<int> BulkUpsertGroupsAsync(IEnumerable<AdGroup> groups, CancellationToken cancellationToken = default);
    }
}
