/*
 * Document shape for the WorkflowInbox MongoDB collection, pairing a process id with an identity
 * id.
 */
using System;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    public class WorkflowInbox : DynamicEntity
    {
        public const string CollectionName = "WorkflowInbox";

        public Guid Id
        {
            get; set;
        }

        public Guid ProcessId
        {
            get; set;
        }

        public string IdentityId
        {
            get; set;
        }
    }
}
