/*
 * One log record for a process; CreatedOn defaults to local time at construction and is the field
 * the in-memory logger filters and sorts by.
 */
using System;
using Newtonsoft.Json.Linq;

namespace RenvoVio.Workflow.Core.Logging
{
    public class ProcessLogEntry
    {
        public Guid ProcessId { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
        public JObject Properties { get; set; }
        public Exception Exception { get; set; }
        public DateTime CreatedOn { get; set; } = DateTime.Now;
    }
}
