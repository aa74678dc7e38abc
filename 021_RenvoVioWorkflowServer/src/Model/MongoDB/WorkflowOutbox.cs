/*
 * Document shape read from the WorkflowProcessTransitionHistory collection, keeping only the
 * process id and the identity that executed a transition.
 */
using System;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    public class WorkflowOutbox : DynamicEntity
    {
        public const string CollectionName = "WorkflowProcessTransitionHistory";

        public Guid ProcessId
        {
            get; set;
        }

        public string ExecutorIdentityId
        {
            get; set;
        }
    }
}
