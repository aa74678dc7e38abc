using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Writes the assignments of one process instance through the persistence provider of its
    /// runtime. Every assignment created here belongs to the owner's process.
    /// </summary>
    [Obsolete(AssignmentPluginDeprecationMessages.HostApiMessage)]
    public sealed class AssignmentManager
    {
        private readonly ProcessInstance _processInstanceOwner;

        internal AssignmentManager(ProcessInstance processInstanceOwner)
        {
            _processInstanceOwner = processInstanceOwner ?? throw new ArgumentNullException(nameof(processInstanceOwner));
        }

        /// <summary>
        /// The provider is read on each call, so a provider set on the runtime later is used.
        /// </summary>
        private IPersistenceProvider PersistenceProvider =>
            _processInstanceOwner.RuntimeOwner.PersistenceProvider ??
            throw new InvalidOperationException("The persistence provider of the runtime is not set.");

        /// <summary>
        /// Stores a new assignment for the owner's process.
        /// </summary>
        public Task CreateAsync(AssignmentCreationForm form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            return PersistenceProvider.CreateAssignmentAsync(_processInstanceOwner.ProcessId, form);
        }

        /// <summary>
        /// Saves every field of the assignment as it is. An assignment of another process is
        /// rejected.
        /// </summary>
        public Task ChangeAsync(Assignment assignment)
        {
            if (assignment == null)
            {
                throw new ArgumentNullException(nameof(assignment));
            }

            if (assignment.ProcessId != _processInstanceOwner.ProcessId)
            {
                throw new InvalidOperationException(
                    $"The assignment {assignment.AssignmentId} does not belong to the process {_processInstanceOwner.ProcessId}.");
            }

            return PersistenceProvider.UpdateAssignmentAsync(assignment);
        }

        /// <summary>
        /// Removes the assignment from the store.
        /// </summary>
        public Task DeleteHardAsync(Guid assignmentId)
        {
            return PersistenceProvider.DeleteAssignmentAsync(assignmentId);
        }

        /// <summary>
        /// Marks the assignment as deleted and keeps it in the store. An id that is not among
        /// the owner's assignments does nothing.
        /// </summary>
        public async Task DeleteSoftAsync(Guid assignmentId)
        {
            var filter = new AssignmentFilter().ProcessIdEqual(_processInstanceOwner.ProcessId, false);
            var assignments = await PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);
            var assignment = assignments.FirstOrDefault(a => a.AssignmentId == assignmentId);
            if (assignment == null || assignment.IsDeleted)
            {
                return;
            }

            assignment.IsDeleted = true;
            await PersistenceProvider.UpdateAssignmentAsync(assignment).ConfigureAwait(false);
        }
    }
}
