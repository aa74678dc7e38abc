/*
 * Declares storage for each process's log entries. Writing is synchronous, and entries are read
 * asynchronously in four ways: all entries, the latest by time, the latest by count, or through
 * ReadEarlyAsync, which takes both a time and a count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Logging
{
    public interface IProcessLogProvider
    {
        void Write(ProcessLogEntry entry);
        Task<IEnumerable<ProcessLogEntry>> ReadAllAsync(Guid processId);
        Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, DateTime time);
        Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, int count);
        Task<IEnumerable<ProcessLogEntry>> ReadEarlyAsync(Guid processId, DateTime time, int count);
    }
}
