using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of activities performed in the current process by execution via <see cref="ActionDefinition" /> or <see cref="CodeActionDefinition" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ActivityBuilderWrapper{RenvoVio.Workflow.Core.Model.ActionDefinitionReference}" />
    /// <seealso cref="IActivityImplementationBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="ActivityImplementationBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class ActivityImplementationBuilder : ActivityBuilderWrapper<ActionDefinitionReference>, IActivityImplementationBuilder
    {
        /// <summary>
        /// Edits go to whatever action reference the wrapped activity builder currently points at;
        /// each setter returns that activity builder so the chain continues at the activity level.
        /// </summary>
        public ActivityImplementationBuilder(ActivityBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Sets the serializable <paramref name="parameter" /> for the activity.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns></returns>
        public IActivityBuilder ActionParameter(string parameter)
        {
            // Overwrites any earlier parameter, whether it came from the string or the object
            // overload.
            var current = GetCurrent();
            current.ActionParameter = parameter;
            return Builder;
        }

        /// <summary>
        /// Sets the non-serializable <paramref name="parameter" /> for the activity.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public IActivityBuilder ActionParameter(object parameter)
        {
            var current = GetCurrent();
            // The object is stored in serialized form, so the activity keeps only a string and
            // reads of ActionParameter see that text, not the object.
            current.ActionParameter = ParametersSerializer.Serialize(parameter);
            return Builder;
        }
    }
}
