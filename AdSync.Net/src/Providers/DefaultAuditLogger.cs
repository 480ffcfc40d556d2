/*
 * Keeps audit entries in an in-memory list for the life of the instance and stamps each with the
 * UTC time it was written. The two Log overloads differ only in where an entry's operation comes
 * from. The three-argument form uses the value stored by SetOperation, so callers relying on it
 * must set it first. The four-argument form takes the operation directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdSync.Net.Interfaces;

namespace AdSync.Net.Providers
{
    public class DefaultAuditLogger : IAuditLogger
    {
        private readonly List<AuditLogEntry> _logs = new();
        private bool _isEnabled = true;
        /// <summary>
        /// Holds the enum's default value until SetOperation is first called, and stays in effect
        /// for every later three-argument Log call.
        /// </summary>
        private AuditLogOperation _operation;

        public void SetOperation(AuditLogOperation operation)
        {
            _operation = operation;
        }
        /// <summary>
        /// Entries written through this overload carry the operation last given to SetOperation.
        /// </summary>
        public void Log(string message, AuditLogStatus status, string username = null)
        {
            // While disabled, entries are dropped without any signal to the caller.
            if (!_isEnabled) return;
            
            _logs.Add(new AuditLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Message = message,
                Status = status,
                Operation = _operation
            });
        }

        public void Log(string message, AuditLogStatus status, AuditLogOperation operation, string username = null)
        {
            if (!_isEnabled) return;

            _logs.Add(new AuditLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Message = message,
                Status = status,
                Operation = operation
            });
        }

        public IEnumerable<AuditLogEntry> GetLogs(AuditLogOperation? category = null, int pageNumber = 1, int pageSize = 10, string searchTerm = null,
            AuditLogStatus? status = null)
        {
            // ToList hands back a new list, so callers can't add to or clear the logger's own
            // entries through the result.
            return _logs.ToList();
        }
        
        public void ClearLogs(bool createBackup = true)
        {
            _logs.Clear();
        }

        public string ExportLogs(bool includeBackupLogs = false)
        {
            return "";
        }

        /// <summary>
        /// As an explicit interface implementation, this is reachable only through an IAuditLogger
        /// reference. The ex argument must be non-null, because its members are read directly. The
        /// final field holds the inner exception's message, or an empty string when there is none.
        /// </summary>
        string IAuditLogger.LogExceptionMessage(Exception ex)
        {
            return
                $"Exception Type={ex.GetType()}\nMessage={ex.Message}\nStackTrace={ex.StackTrace}\nInnerException={ex.InnerException}\nInnerTrace={(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}";
        }
    }
}
