/*
 * Pushes dashboard updates to every MetadataHub client. A timer fires once at start and then every
 * 30 seconds; each tick reads the process count and sends it as "UpdateMetadata". Separately,
 * whenever the workflow runtime reports compiled global code actions, their errors are forwarded
 * as "UpdateCodeActionErrors". StopAsync halts the timer and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Hubs;

namespace RenvoVio.WorkflowServer.BackgoundTasks
{
    public class UpdateDashboardHostedService : IHostedService, IDisposable
    {
        private Timer _timer;
        private readonly WorkflowServerRuntime _wfServer;
        private readonly IHubContext<MetadataHub> _metadataHubContext;
        private const short UpdateDiapasonInSeconds = 30;

        public UpdateDashboardHostedService(WorkflowServerRuntime runtime, IHubContext<MetadataHub> metadataHubContext)
        {
            _wfServer = runtime;
            _metadataHubContext = metadataHubContext;
            // The subscription is made in the constructor, so compile errors are forwarded even
            // before StartAsync runs.
            _wfServer.WorkflowRuntime.GlobalCodeActionsCompiled += OnGlobalCodeActionsCompiled;
        }

        /// <summary>
        /// Nothing awaits this async void handler, so any exception from SendAsync is caught here
        /// and logged through the runtime.
        /// </summary>
        private async void OnGlobalCodeActionsCompiled(object sender, CodeActionsCompiledEventArgs e)
        {
            try
            {
                await _metadataHubContext.Clients.All.SendAsync("UpdateCodeActionErrors", e.Errors).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _wfServer.LogException(ex);
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A due time of zero makes the first run happen at once.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, TimeSpan.FromSeconds(UpdateDiapasonInSeconds));

            return Task.CompletedTask;
        }

        private void DoWork(object state)
        {
            _wfServer.Try(() =>
            {
                // The timer callback is synchronous, so it blocks its thread until WorkImpl has
                // finished.
                _wfServer.TryRun(async () => await WorkImpl()).ConfigureAwait(false).GetAwaiter().GetResult();
            });
        }

        private async Task WorkImpl()
        {
            // An ExpandoObject is used so the payload serializes as an object with a ProcessCount
            // property.
            var response = new ExpandoObject();

            var count = await DatabaseOperations.GetProcessCountAsync(_wfServer.WorkflowRuntime).ConfigureAwait(false);
            response.TryAdd("ProcessCount", count);

            await _metadataHubContext.Clients.All.SendAsync("UpdateMetadata", response).ConfigureAwait(false);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Timeout.Infinite stops further callbacks without disposing the timer.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
