using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Builder
{
    /// <summary>
    /// A step that the builder runs on a process definition before it is saved: it may change the
    /// definition or reject it. Steps run in the order of their registration keys, each one on
    /// the result of the step before.
    /// </summary>
    public abstract class BuildStep
    {
        /// <summary>
        /// Unique among the steps of a builder.
        /// </summary>
        public abstract string Name { get; }

        public abstract Task<BuildStepResult> ExecuteAsync(ProcessDefinition processDefinition);

        /// <summary>
        /// The builder the step was registered with; null until it is registered.
        /// </summary>
        protected IWorkflowBuilder Builder { get; private set; }

        internal bool IsBuilderNull => Builder == null;

        internal void SetBuilder(IWorkflowBuilder builder)
        {
            Builder = builder;
        }
    }
}
