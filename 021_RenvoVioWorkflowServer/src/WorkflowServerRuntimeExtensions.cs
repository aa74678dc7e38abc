/*
 * Runs work and passes any exception to the runtime's LogException instead of letting it propagate
 * to the caller.
 */
using System;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer
{
    public static class WorkflowServerRuntimeExtensions
    {
        public static void Try(this WorkflowServerRuntime wfs, Action act)
        {
            try
            {
                act();
            }
            catch (Exception ex)
            {
                wfs.LogException(ex);
            }
        }

        public static Task TryRun(this WorkflowServerRuntime wfs, Func<Task> f)
        {
            // Runs on the thread pool. The returned task completes normally even when f fails,
            // including when f itself throws synchronously.
            return Task.Run(async () =>
            {
                try
                {
                    await f().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    wfs.LogException(e);
                }
            });
        }
    }
}
