/*
 * Base for child builders that point at one item of a transition, such as a condition, while still
 * offering the whole conditions API. Every condition, expression and concatenation call is
 * forwarded unchanged to the owning TransitionConditionsBuilder. A chain can therefore go on from
 * a child builder, and each call returns whatever the owner returns: a shared child builder or the
 * owner itself, never this wrapper.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionConditionsBuilderWrapper<T> : TransitionBuilderWrapper<T>, ITransitionConditionsBuilder
    {
        /// <summary>
        /// The same owner object also goes to the base constructor; this typed copy is used only to
        /// forward calls.
        /// </summary>
        private TransitionConditionsBuilder Builder { get; }

        /// <summary>
        /// Protected, so instances come only from subclasses, which receive the owner when the
        /// owner creates them.
        /// </summary>
        protected TransitionConditionsBuilderWrapper(TransitionConditionsBuilder builder) : base(builder)
        {
            Builder = builder;
        }

        #region Conditions

        public ITransitionConditionBuilder CreateCondition(string conditionName)
        {
            return Builder.CreateCondition(conditionName);
        }

        public ITransitionConditionBuilder CreateOrUpdateCondition(string conditionName)
        {
            return Builder.CreateOrUpdateCondition(conditionName);
        }

        public ITransitionConditionBuilder UpdateCondition(string conditionName)
        {
            return Builder.UpdateCondition(conditionName);
        }

        public ITransitionConditionsBuilder DeleteCondition(string conditionName)
        {
            // Deletes by name on the owner's current transition, even if that is the condition
            // this wrapper points at.
            return Builder.DeleteCondition(conditionName);
        }

        public ITransitionConditionsBuilder DeleteConditionsAndExpressions()
        {
            // Clears every condition of the owner's current transition, not just the one this
            // wrapper points at.
            return Builder.DeleteConditionsAndExpressions();
        }
        
        public ITransitionConditionsBuilder DeleteConditions()
        {
            return Builder.DeleteConditions();
        }

        public ITransitionConditionsBuilder DeleteExpressions()
        {
            return Builder.DeleteExpressions();
        }

        #endregion

        #region Expressions

        public ITransitionExpressionBuilder CreateExpression(string expression)
        {
            return Builder.CreateExpression(expression);
        }

        public ITransitionExpressionBuilder CreateOrUpdateExpression(string expression)
        {
            return Builder.CreateOrUpdateExpression(expression);
        }

        public ITransitionExpressionBuilder UpdateExpression(string expression)
        {
            return Builder.UpdateExpression(expression);
        }

        public ITransitionConditionsBuilder DeleteExpression(string expression)
        {
            return Builder.DeleteExpression(expression);
        } 
        #endregion

        #region Collation

        public ITransitionConditionsBuilder ConcatConditionsByAnd()
        {
            // Changes the whole transition's concatenation, not a setting of the current
            // condition.
            return Builder.ConcatConditionsByAnd();
        }

        public ITransitionConditionsBuilder ConcatConditionsByOr()
        {
            return Builder.ConcatConditionsByOr();
        } 
        #endregion
    }
}
