using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Holds the handlers that plugins hook into fixed points of process execution. A handler is
    /// registered under a name unique within the runtime, so its owner can remove exactly that
    /// handler later. Handlers of one call site run one after another in registration order.
    /// </summary>
    internal sealed class ProcessHandlerManager
    {
        private readonly object _lock = new object();

        private List<HandlerRegistration> _handlers = new List<HandlerRegistration>();

        /// <summary>
        /// Registers the handler for the call site. A handler already registered under the same
        /// name is replaced, so adding a plugin twice does not run its handler twice.
        /// </summary>
        public void AddAsyncHandler(Func<WorkflowRuntime, ProcessInstance, CancellationToken, Task> handler, CallSite callSite, string name)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            lock (_lock)
            {
                // The list is copied on write, so a running InvokeHandlersAsync keeps iterating
                // the snapshot it started with.
                var handlers = _handlers.Where(h => !h.Name.Equals(name, StringComparison.Ordinal)).ToList();
                handlers.Add(new HandlerRegistration(name, callSite, handler));
                _handlers = handlers;
            }
        }

        /// <summary>
        /// Removes the handler registered under the name; an unknown name is ignored.
        /// </summary>
        public void RemoveHandler(string name)
        {
            lock (_lock)
            {
                _handlers = _handlers.Where(h => !h.Name.Equals(name, StringComparison.Ordinal)).ToList();
            }
        }

        /// <summary>
        /// Runs the handlers of the call site for the process. An exception of a handler stops
        /// the handlers after it and reaches the caller.
        /// </summary>
        public async Task InvokeHandlersAsync(WorkflowRuntime runtime, ProcessInstance processInstance, CallSite callSite, CancellationToken token)
        {
            var handlers = _handlers;

            foreach (var registration in handlers.Where(h => h.CallSite == callSite))
            {
                await registration.Handler(runtime, processInstance, token).ConfigureAwait(false);
            }
        }

        private sealed class HandlerRegistration
        {
            public HandlerRegistration(string name, CallSite callSite, Func<WorkflowRuntime, ProcessInstance, CancellationToken, Task> handler)
            {
                Name = name;
                CallSite = callSite;
                Handler = handler;
            }

            public string Name { get; }

            public CallSite CallSite { get; }

            public Func<WorkflowRuntime, ProcessInstance, CancellationToken, Task> Handler { get; }
        }
    }
}
