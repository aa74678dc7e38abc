/*
 * Parameter keys of the AssignmentPlugin, grouped for creating, changing and deleting assignments,
 * for conditions and for deadline checks.
 */
namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Keys of the action parameters and of the plugin settings of the AssignmentPlugin.
    /// </summary>
    public enum ParametersAssignmentPlugin
    {
        /// <summary>
        /// Later members are numbered in declaration order, so inserting one shifts every value
        /// after it.
        /// </summary>
        NotCorrect = 0,

        #region Creating

        AssignmentCode, AssignmentName, Description, Executors, IsActive, DeadlineToStart, DeadlineToComplete, Observers, Tags,

        #endregion

        #region Changing and deleting

        IsHardRemoval, ReplacementExecutors, ChangeStatus, ChangeState, ChangeDeadlineToStart, ChangeDeadlineToComplete, ChangeTags, ChangeObservers,

        #endregion

        #region Conditions

        /// <summary>
        /// Assignments is the key of the JSON the status conditions read.
        /// </summary>
        StatusState, Assignments, IncludeInactive,

        #endregion

        #region Deadlines

        CheckDeadlineCondition, DeadlineType, CheckDeadlineInterval, StartAutoCheckDeadlinesProcess

        #endregion
    }
}
