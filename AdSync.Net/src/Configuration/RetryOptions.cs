/*
 * Holds a retry count and a delay in seconds; both default to zero.
 */
namespace AdSync.Net.Configuration
{
    public class RetryOptions
    {
        public int MaxRetries { get; set; }
        public int DelaySeconds { get; set; }
    }
}
