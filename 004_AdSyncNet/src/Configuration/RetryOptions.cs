namespace AdSync.Net.Configuration
{
    public class RetryOptions
    {
        public int MaxRetries { get; set; } = 3;
        public int DelaySeconds { get; set; } = 5;
    }
}
