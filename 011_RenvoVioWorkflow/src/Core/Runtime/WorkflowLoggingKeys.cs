namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Keys of the values passed to the runtime logger. Each key is its own name, so log sinks see
    /// the same keys that are written as literals elsewhere (e.g. "RuntimeId").
    /// </summary>
    public static class WorkflowLoggingKeys
    {
        public const string RuntimeId = "RuntimeId";
        public const string TimerCategory = "TimerCategory";
        public const string ExceptionMessage = "ExceptionMessage";
        public const string ExceptionStackTrace = "ExceptionStackTrace";
        public const string NextTimerTime = "NextTimerTime";
        public const string Interval = "Interval";
        public const string AverageTimerExecutionTime = "AverageTimerExecutionTime";
        public const string BatchSize = "BatchSize";
        public const string RealBatchSize = "RealBatchSize";
        public const string BatchTime = "BatchTime";
    }
}
