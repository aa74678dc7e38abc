/*
 * Move a counter one position in place, setting its new value and raising or lowering Index by
 * one; Clone makes a new counter that shares the same Value reference.
 */
namespace RenvoVio.Workflow.Plugins.LoopsPlugin
{
    public static class LoopCounterExtensions
    {
        public static void NextStep(this LoopCounter loopCounter, object nextValue)
        {
            loopCounter.Value = nextValue;
            loopCounter.Index++;
        }

        public static void PrevStep(this LoopCounter loopCounter, object prevValue)
        {
            loopCounter.Value = prevValue;
            loopCounter.Index--;
        }

        public static LoopCounter Clone(this LoopCounter loopCounter)
        {
            return new LoopCounter(loopCounter.Index, loopCounter.Value);
        }
    }
}
