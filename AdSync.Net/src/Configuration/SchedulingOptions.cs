/*
 * Holds an on/off switch and an interval in minutes; both start off or zero.
 */
namespace AdSync.Net.Configuration
{
    public class SchedulingOptions
    {
        public bool Enabled { get; set; }
        public int IntervalMinutes { get; set; }
    }
}
