using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of <see cref="ActorDefinition" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ProcessDefinitionBuilderWrapper{RenvoVio.Workflow.Core.Model.ActorDefinition}" />
    /// <seealso cref="IActorBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="ActorBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class ActorBuilder : ProcessDefinitionBuilderWrapper<ActorDefinition>, IActorBuilder
    {
        /// <summary>
        /// Unlike the timeout builders, every setter here returns this actor builder, so calls stay
        /// on the same actor.
        /// </summary>
        public ActorBuilder(ProcessDefinitionBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Provides access to an existing actor via <paramref name="actorDefinition" />.
        /// </summary>
        /// <param name="actorDefinition">The actor definition.</param>
        public IActorBuilder Ref(out ActorDefinition actorDefinition)
        {
            // Hands out the live definition object, so later builder calls also change what the
            // caller holds.
            actorDefinition = GetCurrent();
            return this;
        }

        /// <summary>
        /// Gives the actor a <paramref name="name" />.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public IActorBuilder Name(string name)
        {
            var current = GetCurrent();

            current.Name = name;
            return this;
        }

        /// <summary>
        /// Sets the <paramref name="rule" /> for the actor.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <returns></returns>
        public IActorBuilder Rule(string rule)
        {
            var current = GetCurrent();
            current.Rule = rule;
            return this;
        }

        /// <summary>
        /// Sets the serializable actor <paramref name="value" />.
        /// </summary>
        /// <param name="value">The value.</param>
        public IActorBuilder Value(string value)
        {
            var current = GetCurrent();
            current.Value = value;
            // Clearing the flag matters: without it, a value set after Expression would still be
            // evaluated as a script.
            current.IsValueExpression = false;
            return this;
        }

        /// <summary>
        /// Sets the script <paramref name="expression" />.
        /// </summary>
        /// <param name="expression">The expression.</param>
        public IActorBuilder Expression(string expression)
        {
            var current = GetCurrent();
            // Value and expression share one field; the flag alone tells which one it holds, and
            // the last call wins.
            current.Value = expression;
            current.IsValueExpression = true;

            return this;
        }

        /// <summary>
        /// Sets the non-serializable actor <paramref name="value" />.
        /// </summary>
        /// <param name="value">The value.</param>
        public IActorBuilder Value(object value)
        {
            var current = GetCurrent();
            // The object is kept only in serialized string form, marked as a plain value, not a
            // script.
            current.Value = ParametersSerializer.Serialize(value);
            current.IsValueExpression = false;
            return this;
        }

        /// <summary>
        /// Sets the empty value.
        /// </summary>
        public IActorBuilder ClearValue()
        {
            var current = GetCurrent();
            // Resets the flag too, so a cleared actor is not left marked as an expression.
            current.Value = null;
            current.IsValueExpression = false;
            return this;
        }
    }
}
