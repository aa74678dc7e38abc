/*
 * Tunable values for single-server operation of the runtime; TimerPeriod's default multiplies out
 * to 1000, and restoring on start stays enabled unless DoNotRestoreOnStart is set.
 */
namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class SingleServerSettings
    {
        public bool DoNotRestoreOnStart { get; set; } = false;

        public int TimerPeriod { get; set; } = 1 * 1 * 1 * 1000;

        public int TimerMaxSequentialFailCount { get; set; } = 5;

        public int MaxDegreeOfParallelismMultiplier { get; set; } = 1;
        
        public int TimerBatchSize { get; set; } = 100;
    }
}
