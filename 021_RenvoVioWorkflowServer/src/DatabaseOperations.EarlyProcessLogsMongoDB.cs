/*
 * Reads a workflow process's log entries from the MongoDB collection "WorkflowServerProcessLogs",
 * newest first, for paging backwards through the log. Only entries created before a cutoff are
 * read, and the count can be capped. Each stored record keeps its dates as tick counts and its
 * properties and exception as JSON text, and is turned back into a ProcessLogEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Helpers;
using RenvoVio.WorkflowServer.Exceptions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Model.DataEntities;
using RenvoVio.Workflow.Core.History;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Model;
using System.Data;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.WorkflowServer.Model.Entity;
using MongoDB.Driver;
using static RenvoVio.WorkflowServer.Helpers.SchemeValidator;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Passing the default DateTime reads from the newest entry, and a count of zero reads
        /// every match.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsMongoAsync(RenvoVio.Workflow.MongoDB.MongoDBProvider provider, Guid processId, DateTime time, int count)
        {
            var result = new List<ProcessLogEntry>();

            // The cutoff is strictly earlier in ticks, so passing the oldest CreatedOn from the
            // last page skips that entry. With count 20, at most the 20 newest earlier entries are
            // returned.
            var invocationListCursor = await provider.Store.GetCollection<WorkflowProcessLogs>("WorkflowServerProcessLogs").FindAsync(x => x.ProcessId == processId && (time == default(DateTime) || x.CreatedOn < time.Ticks), new FindOptions<WorkflowProcessLogs>
            {
                 Sort = Builders<WorkflowProcessLogs>.Sort.Descending(x => x.CreatedOn),
                 Limit = count == 0 ? (int?) null : count
            }).ConfigureAwait(false);
            var invocationList = await invocationListCursor.ToListAsync().ConfigureAwait(false);
            
            // With no matches the method returns the empty list, not null.
            if (invocationList.Count() > 0)
            {
                // new DateTime(ticks) gives dates of unspecified kind. Properties and Exception
                // are parsed from their stored JSON text.
                result = invocationList.AsEnumerable().Select(x => new ProcessLogEntry
                                                                        {
                                                                            ProcessId = x.ProcessId,
                                                                            CreatedOn = new DateTime(x.CreatedOn),
                                                                            Timestamp = new DateTime(x.Timestamp),
                                                                            Message = x.Message,
                                                                            Properties = JObject.Parse(x.Properties),
                                                                            Exception = JsonConvert.DeserializeObject<Exception>(x.Exception),
                                                                        }).ToList();
            }

            return result;
        }
    }
}
