/*
 * Holds the tunable values for multi-server operation of the runtime, each with a default. The
 * class only stores values; how each one is interpreted, including its unit, is decided by the
 * code that reads it.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class MultiServerSettings
    {
        /// <summary>
        /// Negative sentinel used as the default for MaxNumberOfInstances, so it cannot be mistaken
        /// for a real instance count.
        /// </summary>
        public const int InfinityInstances = -1;

        public int MaxNumberOfInstances { get; set; } = InfinityInstances;

        public int TimerInterval { get; set; } = 1000;

        public int TimerMaxSequentialFailCount { get; set; } = 5;

        public int ExecuteTimersBatchSize { get; set; } = 100;

        public int ServiceTimerInterval { get; set; } = 60000;

        public int ServiceTimerMaxSequentialFailCount { get; set; } = 5;

        public double ProtectionIntervalInPercents { get; set; } = 0.2;

        public int AliveSignalInterval { get; set; } = 1000;

        public int NumberOfSkippedIntervalsToSupposeDeath { get; set; } = 60;

        public int RestorePauseInterval { get; set; } = 1000;

        public int RestoreWaitAttemptCount { get; set; } = 60;

        public int StartStatusCheckPauseInterval { get; set; } = 1000;

        public int StartStatusCheckAttemptCount { get; set; } = 10;

        public int ObtainTimerValueInterval { get; set; } = 1000;

        public int ObtainTimerValueAttemptCount { get; set; } = 60;

        public int MaxDegreeOfParallelismMultiplier { get; set; } = 1;

        public int ProcessStatusPollInterval { get; set; } = 500;
    }
}
