using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Represents the base class in the process definition builder chain. Based on this class are all builders of process
    ///     definition items.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ProcessDefinitionBuilderWrapper{RenvoVio.Workflow.Core.Model.ActivityDefinition}" />
    /// <summary>
    /// Initializes a new instance of the <see cref="BaseActivityBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class BaseActivityBuilder : ProcessDefinitionBuilderWrapper<ActivityDefinition>
    {
        /// <summary>
        /// Activity lookups go through GetCurrent on every access, so these properties follow
        /// whichever activity the builder points at now.
        /// </summary>
        public BaseActivityBuilder(IProcessDefinitionBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Gets the activity for which the builder was created.
        /// </summary>
        public ActivityDefinition Activity => GetCurrent();


        /// <summary>
        ///     Gets an enumerable collection of outgoing process transitions.
        /// </summary>
        public IEnumerable<TransitionDefinition> OutgoingTransitions
            => ProcessDefinition.Transitions.Where(t => t.From == Activity);

        /// <summary>
        ///     Gets an enumerable collection of incoming process transitions.
        /// </summary>
        public IEnumerable<TransitionDefinition> IncomingTransitions
            => ProcessDefinition.Transitions.Where(t => t.To == Activity);
    }
}
