/*
 * Stores the two-factor records of users per site, opening a new TfaConfigDbContext for each call.
 * Lookups by site and user ID or by site and user name return a detached entity or null. Update
 * inserts a record or overwrites one by primary key.
 */
using System.Linq;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Entities;

namespace melroNix.Kentico.MFA.Infrastructure.Data
{
    /// <summary>
    /// The two-factor records of Kentico users, per site.
    /// </summary>
    public sealed class MotfaUserRepository : IMotfaUserRepository
    {
        private readonly IConnectionStringService _connection;

        public MotfaUserRepository(IConnectionStringService connection)
        {
            _connection = connection;
        }

        public MOTFAUser GetByID(int siteId, int userId)
        {
            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                // Returns null when the user has no record for that site.
                return db.TfaUsers.AsNoTracking().FirstOrDefault(u => u.SiteId == siteId && u.UserId == userId);
            }
        }

        public MOTFAUser GetByUserName(int siteId, string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                // A null or blank name returns null without a database call.
                return null;
            }

            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                return db.TfaUsers.AsNoTracking().FirstOrDefault(u => u.SiteId == siteId && u.UserName == userName);
            }
        }

        public void Update(MOTFAUser user)
        {
            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                // An Id of 0 or less is treated as new. A positive Id with no matching row is also
                // inserted. A found record has all its values replaced from the passed user.
                var existing = user.Id > 0 ? db.TfaUsers.Find(user.Id) : null;
                if (existing == null)
                {
                    db.TfaUsers.Add(user);
                }
                else
                {
                    db.Entry(existing).CurrentValues.SetValues(user);
                }

                db.SaveChanges();
            }
        }
    }
}
