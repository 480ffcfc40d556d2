using System;
using System.Collections.Generic;

namespace AdSync.Net.Interfaces
{
    /// <summary>Records what the sync did.</summary>
    public interface IAuditLogger
    {
        void SetOperation(AuditLogOperation operation);
        void Log(string message, AuditLogStatus status, string username = null);
        void Log(string message, AuditLogStatus status, AuditLogOperation operation, string username = null);
        IEnumerable<AuditLogEntry> GetLogs(AuditLogOperation? category = null, int pageNumbe = 1, int pageSize = 10, string searchTerm = null, AuditLogStatus? status = null);
        void ClearLogs(bool createBackup = true);
        string ExportLogs(bool includeBackupLogs = false);
        string LogExceptionMessage(Exception ex);
    }
}
