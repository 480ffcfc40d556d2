/*
 * Reads and writes one two-factor settings row per site, opening a new TfaConfigDbContext for each
 * call. Get falls back to the values from CreateDefault. EnsureSiteRow inserts those defaults for
 * a site without a row. Update writes a whole row, inserting it or overwriting the one with the
 * same SiteId.
 */
using System.Linq;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.Domain.Entities;

namespace melroNix.Kentico.MFA.Infrastructure.Data
{
    /// <summary>
    /// One MOTFASettings row per site. Get never returns null: a site without a row, or a plugin
    /// without a configured database, reads the defaults a new row gets.
    /// </summary>
    public sealed class MotfaSettingsRepository : IMotfaSettingsRepository
    {
        private readonly IConnectionStringService _connection;

        public MotfaSettingsRepository(IConnectionStringService connection)
        {
            _connection = connection;
        }

        public MOTFASettings Get(int siteId)
        {
            // Only Get tests IsConfigured, so reads work before database setup; EnsureSiteRow and
            // Update always open a context.
            if (!_connection.IsConfigured)
            {
                return CreateDefault(siteId);
            }

            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                // AsNoTracking returns a detached entity; edits to it persist only when it is
                // passed to Update.
                return db.TfaSettings.AsNoTracking().FirstOrDefault(s => s.SiteId == siteId) ?? CreateDefault(siteId);
            }
        }

        public void EnsureSiteRow(int siteId)
        {
            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                // An existing row is never overwritten, so calling this again for the same site
                // changes nothing.
                if (!db.TfaSettings.Any(s => s.SiteId == siteId))
                {
                    db.TfaSettings.Add(CreateDefault(siteId));
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Writes the site's row, inserting it when the site has none yet.
        /// </summary>
        public void Update(MOTFASettings settings)
        {
            using (var db = new TfaConfigDbContext(_connection.GetConnectionString()))
            {
                var existing = db.TfaSettings.FirstOrDefault(s => s.SiteId == settings.SiteId);
                if (existing == null)
                {
                    db.TfaSettings.Add(settings);
                }
                else
                {
                    // The caller's object takes the stored row's Id, so copying its values onto
                    // the tracked row leaves the key unchanged. Every other property, including
                    // empty ones, replaces the stored value.
                    settings.Id = existing.Id;
                    db.Entry(existing).CurrentValues.SetValues(settings);
                }

                db.SaveChanges();
            }
        }

        private static MOTFASettings CreateDefault(int siteId)
        {
            // Defaults: no methods configured or enabled, pending-user keys "userid", "username",
            // "email" and "phone", and the plugin's default post-MFA endpoint.
            return new MOTFASettings
            {
                SiteId = siteId,
                MethodsConfigured = string.Empty,
                MethodsEnabled = string.Empty,
                TFAPendingUserIdKey = "userid",
                TFAPendingUserNameKey = "username",
                TFAPendingUserEmailKey = "email",
                TFAPendingUserPhoneKey = "phone",
                PostMFAEndpoint = PluginConstants.DefaultPostMfaEndpoint
            };
        }
    }
}
