/*
 * Declares license limits as counts of activities, transitions, schemes, threads and commands,
 * plus two optional flags, a typed lookup by name, and an internal clone.
 */
namespace RenvoVio.Workflow.Core.License
{
    internal enum LicenseVersion
    {
        /// <summary>
        /// V1 is pinned to 1, so V2 is 2 and no member equals 0, the default.
        /// </summary>
        V1 = 1,
        V2
    }

    public interface IWorkflowEngineNetRestriction
    {
        int MaxNumberOfActivities { get; }
        int MaxNumberOfTransitions { get; }
        int MaxNumberOfSchemes { get; }
        int MaxNumberOfThreads { get; }
        int MaxNumberOfCommands { get; }
        bool? StrictCheck { get; }
        bool? CommunityEdition { get; }
        T GetRestriction<T>(string restrictionName);
        internal object Clone();
    }
}
