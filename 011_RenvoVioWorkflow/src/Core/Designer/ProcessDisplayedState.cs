using System;
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Designer
{
    /// <summary>
    /// What the designer shows of one process instance: its parameters, the first page of its
    /// history and its timers.
    /// </summary>
    public class ProcessDisplayedState
    {
        public Guid ProcessId { get; init; }

        public ImmutableList<ParameterDefinitionWithValue> ProcessParameters { get; init; } = ImmutableList<ParameterDefinitionWithValue>.Empty;

        /// <summary>
        /// The first page of the history.
        /// </summary>
        public ImmutableList<ProcessHistoryItem> ProcessHistory { get; init; } = ImmutableList<ProcessHistoryItem>.Empty;

        /// <summary>
        /// Number of history records in all pages.
        /// </summary>
        public int ProcessHistoryCount { get; init; }

        public ImmutableList<ProcessTimer> ProcessTimers { get; init; } = ImmutableList<ProcessTimer>.Empty;

        /// <summary>
        /// Number of the last history page; 1 when the history is empty.
        /// </summary>
        public int LastPage { get; init; }

        /// <summary>
        /// The same state as the root of a tree that subprocess states can be added to.
        /// </summary>
        public ProcessTreeDisplayedState ToProcessAndSubprocessesDisplayedState()
        {
            return new ProcessTreeDisplayedState
            {
                ProcessId = ProcessId,
                ProcessParameters = ProcessParameters,
                ProcessHistory = ProcessHistory,
                ProcessHistoryCount = ProcessHistoryCount,
                ProcessTimers = ProcessTimers,
                LastPage = LastPage
            };
        }
    }
}
