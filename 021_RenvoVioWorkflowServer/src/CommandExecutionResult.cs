/*
 * Reports whether a command ran, together with the process instance it acted on, wrapped as a
 * WorkflowProcessInstance.
 */
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer
{
    public sealed class CommandExecutionResult
    {
        public bool WasExecuted { get; set; }
        public WorkflowProcessInstance ProcessInstance { get; set; }

        private CommandExecutionResult()
        {
        }

        /// <summary>
        /// The private constructor makes this factory the only way to build a result. The wrapper
        /// is built with null for its other inputs and status Unknown.
        /// </summary>
        public static CommandExecutionResult Create(bool wasExecuted,
                                                    Workflow.Core.Model.ProcessInstance processInstance)
            => new CommandExecutionResult
               {
                   WasExecuted = wasExecuted,
                   ProcessInstance = WorkflowProcessInstance.Create(processInstance,
                                                                    null,
                                                                    null,
                                                                    ProcessStatus.Unknown,
                                                                    null)
               };
    }
}
