/*
 * Carries the outcome of a command: its name, whether it was executed, the process instance and an
 * optional message. Every property stays settable after construction, and the parameterless
 * constructor is private.
 */
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class CommandExecutionResult
    {
        public string CommandName { get; set; }
        public bool WasExecuted { get; set; }
        public ProcessInstance ProcessInstance { get; set; }
        public string Message { get; set; }
        
        public CommandExecutionResult(string commandName, bool wasExecuted, ProcessInstance processInstance, string message = null)
        {
            CommandName = commandName;
            WasExecuted = wasExecuted;
            ProcessInstance = processInstance;
            Message = message;
        }

        private CommandExecutionResult() { }
    }
}
