/*
 * Invokes every subscriber of an async event, either one after another or concurrently through
 * ParallelAsync, and does nothing when there are no subscribers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Utils
{
    public static class AsyncEventHandlerExtensions
    {
        public static async Task InvokeSerialAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler,
            object sender, TEventArgs args, CancellationToken token)
        {
            var invocationList = handler?.GetInvocationList();
            if (invocationList == null || invocationList.Length <= 0)
                return;

            // Handlers run in subscription order, each awaited before the next starts, so a
            // throwing handler stops the ones after it.
            foreach (AsyncEventHandler<TEventArgs> eventHandler in invocationList.Cast<AsyncEventHandler<TEventArgs>>())
            {
                await eventHandler(sender, args, token).ConfigureAwait(false);
            }
        }

        public static async Task InvokeParallelAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handler,
            object sender, TEventArgs args, CancellationToken token)
        {
            var invocationList = handler?.GetInvocationList();
            if (invocationList == null || invocationList.Length <= 0)
                return;

            var tasks = invocationList.Cast<AsyncEventHandler<TEventArgs>>()
                .Select(eventHandler =>
                {
                    // Each handler is wrapped as a Func<Task> so that ParallelAsync can start it.
                    async Task Func() => await eventHandler(sender, args, token).ConfigureAwait(false);
                    return (Func<Task>) Func;
                }).ToList();

            // At most Environment.ProcessorCount handlers run at once; the token reaches the
            // handlers but is not passed to ParallelAsync.
            await tasks.ParallelAsync().ConfigureAwait(false);
        }
    }
}
