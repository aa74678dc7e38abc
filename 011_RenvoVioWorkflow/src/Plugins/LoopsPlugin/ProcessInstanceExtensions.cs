/*
 * Lets workflow code reach a loop by name on a process instance, looking it up in the loops
 * dictionary parameter and forwarding to its state and counter methods. Only GetLoopStateAsync
 * handles a null lookup, returning NotCorrect; the other methods call straight into the loop, so a
 * null lookup throws NullReferenceException.
 */
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin
{
    public static class ProcessInstanceExtensions
    {
        public static async Task<LoopState> GetLoopStateAsync(this ProcessInstance processInstance, string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            if (loop == null)
            {
                // Null here means the loops dictionary parameter is absent; an unknown name in a
                // present dictionary throws from Loop.GetLoopAsync instead.
                return LoopState.NotCorrect;
            }

            return await loop.GetStateAsync(processInstance).ConfigureAwait(false);
        }

        public static async Task SetLoopStateAsync(this ProcessInstance processInstance, string loopName, LoopState loopState)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            // Writes only the state; the counter is left as it is.
            await loop.SetStateAsync(processInstance, loopState).ConfigureAwait(false);
        }

        public static async Task LoopContinueAsync(this ProcessInstance processInstance, string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            await loop.ContinueAsync(processInstance).ConfigureAwait(false);
        }

        public static async Task LoopBreakAsync(this ProcessInstance processInstance, string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            await loop.BreakAsync(processInstance).ConfigureAwait(false);
        }

        public static async Task<LoopCounter> GetLoopCurrentCounterValueAsync(this ProcessInstance processInstance,
            string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            // Counters come back as copies, so changing one does not alter the persisted counter.
            return await loop.GetCurrentCounterValueAsync(processInstance).ConfigureAwait(false);
        }

        public static async Task<LoopCounter> GetLoopPrevCounterValueAsync(this ProcessInstance processInstance,
            string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            return await loop.GetPrevCounterValueAsync(processInstance).ConfigureAwait(false);
        }

        public static async Task<LoopCounter> GetLoopNextCounterValueAsync(this ProcessInstance processInstance,
            string loopName)
        {
            var loop = await Loop.GetLoopAsync(processInstance, loopName).ConfigureAwait(false);
            // Peeks at the next value without moving the stored counter.
            return await loop.GetNextCounterValueAsync(processInstance).ConfigureAwait(false);
        }
    }
}
