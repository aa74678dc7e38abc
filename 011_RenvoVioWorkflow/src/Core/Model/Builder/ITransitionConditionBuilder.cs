/*
 * Sets options on a single transition condition: inversion, a parameter given as a string or any
 * object, and the pre-execution result (true, false or calculated). Because it inherits
 * ITransitionConditionsBuilder, the chain can go straight on to the next condition.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionConditionBuilder : ITransitionConditionsBuilder, ITransitionBuilder,
        IProcessDefinitionBuilder
    {
        ITransitionConditionBuilder Inverted();
        ITransitionConditionBuilder NotInverted();
        ITransitionConditionBuilder ConditionParameter(string parameter);
        ITransitionConditionBuilder ConditionParameter(object parameter);
        ITransitionConditionBuilder ReturnTrueOnPreExecution();
        ITransitionConditionBuilder ReturnFalseOnPreExecution();
        ITransitionConditionBuilder CalculateOnPreExecution();
    }
}
