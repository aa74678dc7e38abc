/*
 * Process log provider for the workflow runtime. Writes become structured Serilog events carrying
 * the process id, properties, scheme code, tenant id and creation time. The read methods forward
 * their arguments, with the runtime, to DatabaseOperations and await the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;

namespace RenvoVio.Logging
{
    
    public class ProcessLogger : IProcessLogProvider
    {
        private Serilog.Core.Logger Logger { get; }
        private WorkflowRuntime Runtime { get; }


        public ProcessLogger(WorkflowRuntime runtime, Serilog.Core.Logger logger)
        {
            Runtime = runtime;

            this.Logger = logger;
        }

        public void Write(ProcessLogEntry entry)
        {
            // Checked before any binding, so a logger that was passed in as null fails here with
            // this message.
            if (this.Logger == null)
                throw new NullReferenceException("Process logger is not initialize");
            
            var cr1 = this.Logger.BindProperty("ProcessId", entry.ProcessId, false, out var processIdProp);
            // entry.Properties must not be null; it is read here and in the next two lines without
            // a check.
            var cr2 = this.Logger.BindProperty("Properties", entry.Properties.ToString(), true, out var propertiesProp);
            // A missing key and a null value both bind as an empty string, so SchemeCode and
            // TenantId are never null in the event.
            var cr3 = this.Logger.BindProperty("SchemeCode", entry.Properties.ContainsKey("SchemeCode") ? entry.Properties.GetValue("SchemeCode")?.ToString() ?? "" : "", true, out var schemeCodeProp);
            var cr5 = this.Logger.BindProperty("TenantId", entry.Properties.ContainsKey("TenantId") ? entry.Properties.GetValue("TenantId")?.ToString() ?? "" : "", true, out var tenantIdProp);
            var cr4 = this.Logger.BindProperty("CreatedOn", entry.CreatedOn, false, out var createdOnProp);

            var props = new List<LogEventProperty>{processIdProp, propertiesProp, schemeCodeProp, tenantIdProp, createdOnProp};
            // The template is one text token holding the whole message, so the message is emitted
            // as literal text and braces in it are never parsed as placeholders.
            var template = new MessageTemplate(entry.Message, new List<MessageTemplateToken>{ new TextToken(entry.Message) });
            // Every entry is written at Information level. The DateTimeOffset conversion takes its
            // offset from the Kind of Timestamp and treats Unspecified as local time.
            var evnt = new LogEvent(new DateTimeOffset(entry.Timestamp), LogEventLevel.Information, entry.Exception, template,  props);
            this.Logger.Write(evnt);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadAllAsync(Guid processId)
        {
            return await DatabaseOperations.GetProcessLogsAsync(Runtime, processId).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, DateTime time)
        {
            // This is a time-based read: count is passed as 0 and the time bound carries the
            // filter.
            return await DatabaseOperations.GetLastProcessLogsAsync(Runtime, processId, time, 0).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadLastAsync(Guid processId, int count)
        {
            // This is a count-based read: time is left at default(DateTime) and count carries the
            // limit.
            return await DatabaseOperations.GetLastProcessLogsAsync(Runtime, processId, default, count).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ProcessLogEntry>> ReadEarlyAsync(Guid processId, DateTime time, int count)
        {
            return await DatabaseOperations.GetEarlyProcessLogsAsync(Runtime, processId, time, count).ConfigureAwait(false);
        }
    }
}
