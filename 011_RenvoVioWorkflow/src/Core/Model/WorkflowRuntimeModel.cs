/*
 * Carries the stored state of one workflow runtime, including nullable times for its last alive
 * signal and its next timer.
 */
using System;

namespace RenvoVio.Workflow.Core.Model
{
    public class WorkflowRuntimeModel
    {
        public string RuntimeId { get; set; }

        public RuntimeStatus Status { get; set; }

        public Guid Lock { get; set; }

        public string RestorerId { get; set; }

        public DateTime? LastAliveSignal { get; set; }

        public DateTime? NextTimerTime { get; set; }
    }
}
