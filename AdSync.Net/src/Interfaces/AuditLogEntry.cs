/*
 * One audit record: when it happened, its message, whether it succeeded, and which kind of
 * operation.
 */
using System;

namespace AdSync.Net.Interfaces
{
    public class AuditLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
        public AuditLogStatus Status { get; set; }
        public AuditLogOperation Operation { get; set; }
    }
}
