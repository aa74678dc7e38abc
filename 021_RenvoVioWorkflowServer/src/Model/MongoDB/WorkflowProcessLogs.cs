/*
 * Document shape for the WorkflowServerProcessLogs collection: one log entry for a process, with
 * its scheme code and tenant.
 */
using System;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    public class WorkflowProcessLogs : DynamicEntity
    {
        public const string CollectionName = "WorkflowServerProcessLogs";

        public Guid Id
        {
            get; set;
        }

        public Guid ProcessId
        {
            get; set;
        }

        public string SchemeCode
        {
            get; set;
        }

        /// <summary>
        /// CreatedOn and Timestamp are stored as long numbers, not dates; Properties and Exception
        /// are plain strings.
        /// </summary>
        public long CreatedOn
        {
            get; set;
        }
        
        public long Timestamp
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public string Properties
        {
            get; set;
        }

        public string Exception
        {
            get; set;
        }

        public string TenantId
        {
            get; set;
        }
    }
}
