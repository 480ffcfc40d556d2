namespace AdSync.Net.Configuration
{
    /// <summary>
    /// Settings of AdSync.Net. The nested options hold scalar settable properties only, so they can
    /// be stored as complex types.
    /// </summary>
    public class AdSyncOptions
    {
        public AdConnectionOptions Connection { get; set; } = new AdConnectionOptions();
        public SyncOptions Sync { get; set; } = new SyncOptions();
        public SchedulingOptions Scheduling { get; set; } = new SchedulingOptions();
        public RetryOptions Retry { get; set; } = new RetryOptions();
    }
}
