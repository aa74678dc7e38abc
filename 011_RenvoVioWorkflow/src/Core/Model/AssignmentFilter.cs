using System;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Conditions for reading assignments, combined with AND. Each fluent method sets one
    /// condition and returns the same filter; calling it again replaces that condition. A new
    /// filter has no conditions and matches every assignment.
    /// </summary>
    public class AssignmentFilter
    {
        /// <summary>
        /// The process id to compare with, or null when the process is not filtered.
        /// </summary>
        public Guid? ProcessId { get; private set; }

        /// <summary>
        /// True when the assignments of the process are excluded instead of selected.
        /// </summary>
        public bool ExcludeProcessId { get; private set; }

        /// <summary>
        /// True when the code is filtered. Code may then be null, which matches assignments
        /// without a code.
        /// </summary>
        public bool FilterByCode { get; private set; }

        public string Code { get; private set; }

        /// <summary>
        /// True when the assignments with the code are excluded instead of selected.
        /// </summary>
        public bool ExcludeCode { get; private set; }

        /// <summary>
        /// The required IsActive value, or null when it is not filtered.
        /// </summary>
        public bool? Active { get; private set; }

        /// <summary>
        /// The required IsDeleted value, or null when it is not filtered.
        /// </summary>
        public bool? Deleted { get; private set; }

        /// <summary>
        /// Selects the assignments of the process, or with <paramref name="negate"/> all the others.
        /// </summary>
        public AssignmentFilter ProcessIdEqual(Guid processId, bool negate)
        {
            ProcessId = processId;
            ExcludeProcessId = negate;
            return this;
        }

        /// <summary>
        /// Selects the assignments with the code (compared ordinally), or with
        /// <paramref name="negate"/> all the others.
        /// </summary>
        public AssignmentFilter CodeEquals(string code, bool negate)
        {
            FilterByCode = true;
            Code = code;
            ExcludeCode = negate;
            return this;
        }

        public AssignmentFilter IsActive(bool isActive)
        {
            Active = isActive;
            return this;
        }

        public AssignmentFilter IsDeleted(bool isDeleted)
        {
            Deleted = isDeleted;
            return this;
        }

        /// <summary>
        /// True when the assignment meets every condition of the filter.
        /// </summary>
        public bool Matches(Assignment assignment)
        {
            if (assignment == null)
            {
                throw new ArgumentNullException(nameof(assignment));
            }

            if (ProcessId.HasValue && (assignment.ProcessId == ProcessId.Value) == ExcludeProcessId)
            {
                return false;
            }

            if (FilterByCode && string.Equals(assignment.AssignmentCode, Code, StringComparison.Ordinal) == ExcludeCode)
            {
                return false;
            }

            if (Active.HasValue && assignment.IsActive != Active.Value)
            {
                return false;
            }

            return !Deleted.HasValue || assignment.IsDeleted == Deleted.Value;
        }
    }
}
