/*
 * Keeps recent process log entries in memory, one FixedSizedQueue per process id in a
 * ConcurrentDictionary, with LogSize passed to each new queue. Capacity caps how many distinct
 * process ids get a queue. Write adds entries; the read methods pick one process's queue and
 * filter it by CreatedOn and count. Each read returns a deferred LINQ query over the live queue,
 * so results reflect the queue's contents when they are enumerated, not when the method returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Logging
{
    public class MemoryProcessLogger : IProcessLogProvider
    {
        public int LogSize { get; }
        public int Capacity { get; }

        public ConcurrentDictionary<Guid, FixedSizedQueue<ProcessLogEntry>> ProcessLogs { get; } = new ConcurrentDictionary<Guid, FixedSizedQueue<ProcessLogEntry>>();

        public MemoryProcessLogger(int logSize, int capacity)
        {
            LogSize = logSize;
            Capacity = capacity;
        }

        public void Write(ProcessLogEntry entry)
        {
            // Once Capacity processes are tracked, entries for processes not yet logged are
            // dropped.
            if (ProcessLogs.Count >= Capacity && !ProcessLogs.ContainsKey(entry.ProcessId))
                return;

            // The queue must exist before the indexer read on the next line, which would throw
            // KeyNotFoundException for a process id seen for the first time.
            InitQueue();
            ProcessLogs[entry.ProcessId].Enqueue(entry);

            void InitQueue()
            {
                if (!ProcessLogs.ContainsKey(entry.ProcessId))
                    ProcessLogs[entry.ProcessId] = new FixedSizedQueue<ProcessLogEntry>(LogSize);
            }
        }

        
        public async Task<IEnumerable<ProcessLogEntry>> ReadAllAsync(Guid processId)
        {
            // These async methods contain no await, so they complete synchronously; an unknown id
            // gives an empty list instead of throwing.
            return !ProcessLogs.ContainsKey(processId) ? new List<ProcessLogEntry>() 
                                                       : ProcessLogs[processId].Where(entry => entry.ProcessId == processId);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, DateTime time)
        {
            // Keeps entries created strictly after the given time; CreatedOn, not Timestamp, is
            // compared.
            return !ProcessLogs.ContainsKey(processId) ? new List<ProcessLogEntry>()
                                                       : ProcessLogs[processId].Where(entry => entry.ProcessId == processId && entry.CreatedOn > time);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, int count)
        {
            // Newest first: with entries at 10:00, 10:01 and 10:02 and count 2, yields 10:02 then
            // 10:01.
            return !ProcessLogs.ContainsKey(processId) ? new List<ProcessLogEntry>()
                                                       : ProcessLogs[processId].Where(entry => entry.ProcessId == processId).OrderByDescending(entry => entry.CreatedOn).Take(count);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadEarlyAsync(Guid processId, DateTime time, int count)
        {
            // Entries strictly before time, newest first: time 10:02 and count 1 over the same
            // three entries gives only 10:01.
            return !ProcessLogs.ContainsKey(processId) ? new List<ProcessLogEntry>()
                                                       : ProcessLogs[processId].Where(entry => entry.ProcessId == processId && entry.CreatedOn < time).OrderByDescending(entry => entry.CreatedOn).Take(count);
        }
    }
}
