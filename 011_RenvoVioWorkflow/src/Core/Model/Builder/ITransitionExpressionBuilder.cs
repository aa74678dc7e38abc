/*
 * Mirrors ITransitionConditionBuilder for an expression, with inversion and pre-execution result
 * options but no parameter setter.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionExpressionBuilder : ITransitionConditionsBuilder, ITransitionBuilder,
        IProcessDefinitionBuilder
    {
        ITransitionExpressionBuilder Inverted();
        ITransitionExpressionBuilder NotInverted();
        ITransitionExpressionBuilder ReturnTrueOnPreExecution();
        ITransitionExpressionBuilder ReturnFalseOnPreExecution();
        ITransitionExpressionBuilder CalculateOnPreExecution();
    }
}
