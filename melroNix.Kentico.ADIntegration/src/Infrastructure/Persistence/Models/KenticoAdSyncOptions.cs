/*
 * Extends the library's sync options for persistence; the initializers give new instances their
 * defaults, with AD login, auto-registration and role override off and the scheduled AppToAD sync
 * set to 60 minutes and type "Full".
 */
using System;
using AdSync.Net.Configuration;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models
{
    /// <summary>
    /// Kentico persistence shape for AdSync.Net.Configuration.AdSyncOptions.
    /// Adds SiteId, Kentico-specific scheduling columns, and nullable last-sync timestamps.
    /// </summary>
    public class KenticoAdSyncOptions : AdSyncOptions
    {
        public int SiteId { get; set; }
        
        public bool AppToADRealTimeSync { get; set; }
        
        public bool AppToADScheduledSync { get; set; }
        public DateTime? AppToADScheduledSyncStartDateTime { get; set; }
        public string AppToADScheduledSyncFrequency { get; set; }
        public double AppToADScheduledSyncMinutes { get; set; } = 60;
        public string AppToADScheduledSyncType { get; set; } = "Full";
        public string AppToADScheduledSyncCustomValue { get; set; }
        public string AppToADScheduledSyncCustomUnit { get; set; }

        public bool AutoRegistration { get; set; } = false;
        public bool RoleOverride { get; set; } = false;
        /// <summary>
        /// AdLoginService refuses every login while this is false, so AD login stays off until it
        /// is enabled.
        /// </summary>
        public bool AllowAdLogin { get; set; } = false;
        public DateTime? DeltaSyncSince { get; set; }
        public bool EnableLogs { get; set; }

        /// <summary>
        /// These four are nullable, so a row can exist with none of them set.
        /// </summary>
        public DateTime? UsersLastSyncFromAdToKentico { get; set; }
        public DateTime? GroupsLastSyncFromAdToKentico { get; set; }
        public DateTime? UsersLastSyncFromKenticoToAd { get; set; }
        public DateTime? GroupsLastSyncFromKenticoToAd { get; set; }
    }
}
