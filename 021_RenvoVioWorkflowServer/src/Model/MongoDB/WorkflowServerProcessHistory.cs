/*
 * Document shape for the WorkflowServerProcessHistory collection: one transition of a process,
 * with its initial and destination states, command, executing identity, allowed employee names and
 * an Order number.
 */
using System;
using RenvoVio.Workflow.MongoDB;

namespace RenvoVio.WorkflowServer.Model.MongoDB
{
    public class WorkflowServerProcessHistory : DynamicEntity
    {
        public const string CollectionName = "WorkflowServerProcessHistory";

        public Guid Id
        {
            get;
            set;
        }

        public Guid ProcessId
        {
            get;
            set;
        }

        public string IdentityId
        {
            get;
            set;
        }

        public string AllowedToEmployeeNames
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a history entry can exist without a recorded transition time.
        /// </summary>
        public DateTime? TransitionTime
        {
            get;
            set;
        }

        public long Order
        {
            get;
            set;
        }

        public string InitialState
        {
            get;
            set;
        }

        public string DestinationState
        {
            get;
            set;
        }

        public string Command
        {
            get;
            set;
        }

        /// <summary>
        /// Copies all nine stored fields into a WorkflowServerProcessHistoryItem. A field added to
        /// this class must also be copied here, or it will not reach the item.
        /// </summary>
        public WorkflowServerProcessHistoryItem GetItem()
        {
            return new WorkflowServerProcessHistoryItem
            {
                Id = Id,
                ProcessId = ProcessId,
                IdentityId = IdentityId,
                AllowedToEmployeeNames = AllowedToEmployeeNames,
                TransitionTime = TransitionTime,
                Order = Order,
                InitialState = InitialState,
                DestinationState = DestinationState,
                Command = Command
            };
        }
    }
}
