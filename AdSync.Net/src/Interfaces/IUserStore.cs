using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Models;

namespace AdSync.Net.Interfaces
{
    /// <summary>The application's user store that directory users are synced into.</summary>
    public interface IUserStore<TAppUser> where TAppUser : class
    {
        Task<IEnumerable<TAppUser>> GetAllUsersAsync(CancellationToken cancellationToken = default);
        Task<TAppUser> GetUserByAdIdAsync(string adId, CancellationToken cancellationToken = default);
        Task<TAppUser> GetUserByIdAsync(string id, CancellationToken cancellationToken = default);
        Task<TAppUser> CreateUserAsync(TAppUser user, CancellationToken cancellationToken = default);
        Task<TAppUser> UpdateUserAsync(TAppUser user, CancellationToken cancellationToken = default);
        Task<bool> DeleteUserAsync(string id, CancellationToken cancellationToken = default);
        Task<IEnumerable<TAppUser>> GetUsersNotSyncedSinceAsync(DateTime before, CancellationToken cancellationToken = default);
        /// <summary>Inserts or replaces each application user, paired with the directory user it came from.</summary>
        Task<int> BulkUpsertUsersAsync(IEnumerable<Dictionary<AdUser, TAppUser>> users, CancellationToken cancellationToken = default);
    }
}
