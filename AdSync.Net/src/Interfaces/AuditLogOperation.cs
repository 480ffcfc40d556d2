/*
 * Classifies audit entries as general or connection-related; General is the default value.
 */
namespace AdSync.Net.Interfaces
{
    public enum AuditLogOperation
    {
        General,
        Connection
    }
}
