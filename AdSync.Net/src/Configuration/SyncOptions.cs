/*
 * Users and groups sync by default, deleting missing entries is off, and batches hold 100 items.
 */
namespace AdSync.Net.Configuration
{
    public class SyncOptions
    {
        public bool SyncUsers { get; set; } = true;
        public bool SyncGroups { get; set; } = true;
        public bool DeleteMissingUsers { get; set; }
        public bool DeleteMissingGroups { get; set; }
        public int BatchSize { get; set; } = 100;
    }
}
