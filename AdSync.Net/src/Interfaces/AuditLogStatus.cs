/*
 * Marks an audit entry's outcome; Success is the default value when unset.
 */
namespace AdSync.Net.Interfaces
{
    public enum AuditLogStatus
    {
        Success,
        Failure
    }
}
