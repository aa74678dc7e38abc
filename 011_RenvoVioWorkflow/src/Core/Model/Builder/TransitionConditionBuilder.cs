/*
 * Sets options on one condition of a transition; each call fetches the condition through
 * GetCurrent and returns this builder, so the chain stays on that condition.
 */
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionConditionBuilder : TransitionConditionsBuilderWrapper<ConditionDefinition>, ITransitionConditionBuilder
    {
        public TransitionConditionBuilder(TransitionConditionsBuilder builder) : base(builder)
        {
        }

        public ITransitionConditionBuilder Inverted()
        {
            var current = GetCurrent();
            current.ConditionInversion = true;
            return this;
        }

        public ITransitionConditionBuilder NotInverted()
        {
            var current = GetCurrent();
            current.ConditionInversion = false;
            return this;
        }

        public ITransitionConditionBuilder ConditionParameter(string parameter)
        {
            var current = GetCurrent();
            // Writes into the condition's Action, which must already be present. The object
            // overload serializes its argument with ParametersSerializer and stores the resulting
            // text.
            current.Action.ActionParameter = parameter;
            return this;
        }

        public ITransitionConditionBuilder ConditionParameter(object parameter)
        {
            var current = GetCurrent();
            current.Action.ActionParameter = ParametersSerializer.Serialize(parameter);
            return this;
        }

        public ITransitionConditionBuilder ReturnTrueOnPreExecution()
        {
            var current = GetCurrent();
            current.ResultOnPreExecution = true;
            return this;
        }

        public ITransitionConditionBuilder ReturnFalseOnPreExecution()
        {
            var current = GetCurrent();
            current.ResultOnPreExecution = false;
            return this;
        }

        public ITransitionConditionBuilder CalculateOnPreExecution()
        {
            var current = GetCurrent();
            // ResultOnPreExecution has three states: the fixed true and false set by the two
            // methods above, and null, which this method sets.
            current.ResultOnPreExecution = null;
            return this;
        }
    }
}
