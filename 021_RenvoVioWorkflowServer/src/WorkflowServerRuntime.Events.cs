/*
 * Keeps server-side data in step with the engine's process events. A status change either drops
 * the inbox (and for Finalized may delete the process), or drops and refills it. An activity
 * change is only passed on to the callback servers. Both handlers log and swallow their
 * exceptions, then record a statistic with the start time and the outcome. The constructor
 * subscribes the handlers after InitWiring, so CallbackProvider and SchemeSettings exist by the
 * first event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        partial void SubscribeToRuntimeEvents()
        {
            // Each += adds one more subscription, so a second call would run every handler twice
            // per event.
            WorkflowRuntime.OnProcessStatusChangedAsync += OnProcessStatusChangedAsync;
            WorkflowRuntime.OnProcessActivityChangedAsync += OnProcessActivityChangedAsync;
        }

        /// <summary>
        /// Keeps the inbox and the statistics in step with the processes, and tells the callback
        /// servers. A finalized or terminated process has nothing left to approve, so its inbox
        /// is dropped; with the scheme setting DeleteFinalized the process itself goes too.
        /// </summary>
        private async Task OnProcessStatusChangedAsync(object sender, ProcessStatusChangedEventArgs e, CancellationToken token)
        {
            // Taken before any work, so the recorded duration covers the inbox steps and the
            // callback alike.
            var start = DateTime.Now;
            var success = false;
            try
            {
                if (e.NewStatus == ProcessStatus.Finalized || e.NewStatus == ProcessStatus.Terminated)
                {
                    await DatabaseOperations.DropWorkflowInboxAsync(WorkflowRuntime, e.ProcessId).ConfigureAwait(false);
                    await DatabaseOperations.DeleteEmptyPreHistoryAsync(WorkflowRuntime, e.ProcessId).ConfigureAwait(false);

                    // Deletion happens only for Finalized. A Terminated process keeps its record
                    // even when the scheme has DeleteFinalized. A null scheme code skips the
                    // settings lookup and never deletes.
                    if (e.NewStatus == ProcessStatus.Finalized && e.SchemeCode != null &&
                        await SchemeSettings.GetDeleteFinalizedAsync(WorkflowRuntime, e.SchemeCode).ConfigureAwait(false))
                    {
                        await WorkflowRuntime.DeleteInstanceAsync(e.ProcessId).ConfigureAwait(false);
                    }
                }
                else if (e.NewStatus != ProcessStatus.Running &&
                         (e.SchemeCode == null || !await SchemeSettings.GetDontFillInboxAsync(WorkflowRuntime, e.SchemeCode).ConfigureAwait(false)))
                {
                    // Reached for any status other than Finalized, Terminated and Running, unless
                    // the scheme sets DontFillInbox; a null scheme code always refills. Dropping
                    // first keeps entries from the previous state from lingering.
                    await DatabaseOperations.DropWorkflowInboxAsync(WorkflowRuntime, e.ProcessId).ConfigureAwait(false);
                    await DatabaseOperations.FillInboxAsync(WorkflowRuntime, e).ConfigureAwait(false);
                }

                // Runs for every status, including Running and after a deletion. If any earlier
                // step throws, the callback is skipped and success stays false.
                await CallbackProvider.NotifyProcessStatusChangedAsync(e).ConfigureAwait(false);
                success = true;
            }
            catch (Exception ex)
            {
                // Swallowed here so the failure does not reach the runtime that raised the event.
                LogException(ex);
            }
            finally
            {
                // In finally, so a failed handler is counted too, with success false.
                await AddStatAsync("ProcessStatusChanged", e.ProcessId, start, success).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only forwards the change to the callback servers; the inbox is left alone.
        /// </summary>
        private async Task OnProcessActivityChangedAsync(object sender, ProcessActivityChangedEventArgs e, CancellationToken token)
        {
            var start = DateTime.Now;
            var success = false;
            try
            {
                await CallbackProvider.NotifyProcessActivityChangedAsync(e).ConfigureAwait(false);
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                await AddStatAsync("ProcessActivityChanged", e.ProcessId, start, success).ConfigureAwait(false);
            }
        }

        private async Task AddStatAsync(string operation, Guid? processId, DateTime start, bool success)
        {
            if (ServerSettings.DisableStats)
            {
                return;
            }

            try
            {
                // The end time is read here, after the handler's work, so end minus start is its
                // duration.
                await DatabaseOperations.AddStatAsync(WorkflowRuntime, operation, processId, start, DateTime.Now, success).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failing statistics write is logged only, so it never replaces the handler's
                // own outcome.
                LogException(ex);
            }
        }
    }
}
