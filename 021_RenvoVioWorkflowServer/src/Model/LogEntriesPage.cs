/*
 * One page of log entries together with the total number of pages.
 */
using System.Collections.Generic;
using RenvoVio.Logging.Database;

namespace RenvoVio.WorkflowServer.Model
{
    public class LogEntriesPage
    {
        public int PagesCount { get; set; }

        public List<LogEntry> Entries { get; set; } = new();
    }
}
