using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Builder
{
    /// <summary>
    /// The outcome of a build step: the process definition for the next step, or the errors that
    /// stop the build.
    /// </summary>
    public sealed class BuildStepResult
    {
        private BuildStepResult(bool isSuccess, ProcessDefinition processDefinition, List<string> errors)
        {
            IsSuccess = isSuccess;
            ProcessDefinition = processDefinition;
            Errors = errors;
        }

        public bool IsSuccess { get; }

        /// <summary>
        /// The definition the next step receives; null for a failed step.
        /// </summary>
        public ProcessDefinition ProcessDefinition { get; }

        /// <summary>
        /// Empty for a successful step.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }

        public static BuildStepResult Success(ProcessDefinition processDefinition)
        {
            return new BuildStepResult(true, processDefinition, new List<string>());
        }

        public static BuildStepResult Fail(string error)
        {
            return new BuildStepResult(false, null, new List<string> { error });
        }
    }
}
