/*
 * Declares audit logging with an optional user name and operation kind, plus a way to turn an
 * exception into a message.
 */
using System;

namespace AdSync.Net.Interfaces
{
    /// <summary>Records what the sync did.</summary>
    public interface IAuditLogger
    {
        void Log(string message, AuditLogStatus status, string username = null);
        void Log(string message, AuditLogStatus status, AuditLogOperation operation, string username = null);
        string LogExceptionMessage(Exception ex);
    }
}
