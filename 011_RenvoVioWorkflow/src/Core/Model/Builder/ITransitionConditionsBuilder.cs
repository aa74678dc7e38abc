/*
 * Manages the conditions and expressions of a conditional transition, both keyed by a string, and
 * chooses And or Or to join conditions.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionConditionsBuilder : ITransitionBuilder, IProcessDefinitionBuilder
    {
        /// <summary>
        /// Create and Update calls return the single-item builder, while Delete calls return this
        /// collection builder, so chaining after a delete stays at collection level.
        /// </summary>
        ITransitionConditionBuilder CreateCondition(string conditionName);

        ITransitionConditionBuilder CreateOrUpdateCondition(string conditionName);

        ITransitionConditionBuilder UpdateCondition(string conditionName);

        ITransitionConditionsBuilder DeleteCondition(string conditionName);

        /// <summary>
        /// DeleteConditionsAndExpressions removes both kinds at once, while DeleteConditions and
        /// DeleteExpressions each handle only one kind.
        /// </summary>
        ITransitionConditionsBuilder DeleteConditionsAndExpressions();

        ITransitionConditionsBuilder DeleteConditions();

        ITransitionConditionsBuilder DeleteExpressions();

        ITransitionExpressionBuilder CreateExpression(string expression);

        ITransitionExpressionBuilder CreateOrUpdateExpression(string expression);

        ITransitionExpressionBuilder UpdateExpression(string expression);

        ITransitionConditionsBuilder DeleteExpression(string expression);

        ITransitionConditionsBuilder ConcatConditionsByAnd();

        ITransitionConditionsBuilder ConcatConditionsByOr();
    }
}
