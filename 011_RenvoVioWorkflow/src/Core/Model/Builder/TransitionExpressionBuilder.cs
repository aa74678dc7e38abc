namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    /// Sets options on the expression condition most recently selected by Create, CreateOrUpdate or
    /// Update.
    /// </summary>
    internal class TransitionExpressionBuilder : TransitionConditionsBuilderWrapper<ConditionDefinition>, ITransitionExpressionBuilder
    {
        public TransitionExpressionBuilder(TransitionConditionsBuilder builder) : base(builder){}


        #region "Options"
        /// <summary>
        /// Инвертируем условие
        /// </summary>     
        public ITransitionExpressionBuilder Inverted()
        {
            // Inversion is stored as a flag on the condition; the expression text is left
            // unchanged.
            ConditionDefinition condition = GetCurrent();

            condition.ConditionInversion = true;

            return this;
        }

        public ITransitionExpressionBuilder NotInverted()
        {
            ConditionDefinition condition = GetCurrent();

            condition.ConditionInversion = false;

            return this;
        }

        /// <summary>     
        // Возвращаем true если транзакция выполняется во время PreExecution конкретно для этого условия
        /// </summary>     
        public ITransitionExpressionBuilder ReturnTrueOnPreExecution()
        {
            // A non-null ResultOnPreExecution is a fixed answer for pre-execution; null means the
            // expression is computed.
            ConditionDefinition condition = GetCurrent();

            condition.ResultOnPreExecution = true;

            return this;
        }

        /// <summary>     
        // Возвращаем false if транзакция выполняется во время PreExecution конкретно для этого условия
        /// </summary>     
        public ITransitionExpressionBuilder ReturnFalseOnPreExecution()
        {
            ConditionDefinition condition = GetCurrent();

            condition.ResultOnPreExecution = false;

            return this;
        }

        /// <summary>     
        // Вычисляем значение правила если транзакция выполняется во время PreExecution конкретно для этого условия
        /// </summary>     
        public ITransitionExpressionBuilder CalculateOnPreExecution()
        {
            ConditionDefinition condition = GetCurrent();

            // Null resets to computing the expression instead of returning a fixed value.
            condition.ResultOnPreExecution = null;

            return this;
        } 
        #endregion
    }
}
