/*
 * Edits the condition list of the builder's current transition through a fluent API. Action
 * conditions are matched by action name and Expression conditions by expression text. Create
 * throws if a match exists, Update throws if none does, and CreateOrUpdate reuses a match or adds
 * one. Both child builders are created once and shared: every create or update call points their
 * Current at the chosen condition and returns them, so a child builder always edits the condition
 * chosen last. The delete and concatenation methods act on the transition and return this, so
 * calls can be chained.
 */
using RenvoVio.Workflow.Core.Fault;
using System;
using System.Linq;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionConditionsBuilder : TransitionBuilderWrapper<TransitionDefinition>, ITransitionConditionsBuilder
    {
        /// <summary>
        /// One shared instance for every action condition; its Current is replaced on each Create
        /// or Update, so a reference kept from an earlier call now edits the newer condition.
        /// </summary>
        private readonly TransitionConditionBuilder _transitionConditionBuilder;
        private readonly TransitionExpressionBuilder _transitionExpressionBuilder;


        public TransitionConditionsBuilder(TransitionBuilder builder) : base(builder)
        {
            // Passing this lets the child builders forward conditions calls back to this instance.
            _transitionConditionBuilder = new TransitionConditionBuilder(this);
            _transitionExpressionBuilder = new TransitionExpressionBuilder(this);
        }

        #region Conditions

        public ITransitionConditionBuilder CreateCondition(string conditionName)
        {
            return Create(conditionName, ConditionType.Action, _transitionConditionBuilder);
        }

        public ITransitionConditionBuilder CreateOrUpdateCondition(string conditionName)
        {
            return CreateOrUpdate(conditionName, ConditionType.Action, _transitionConditionBuilder);
        }

        public ITransitionConditionBuilder UpdateCondition(string conditionName)
        {
            return Update(conditionName, ConditionType.Action, _transitionConditionBuilder);
        }

        public ITransitionConditionsBuilder DeleteCondition(string conditionName)
        {
            var transition = GetCurrent();
            // Removes every match, none or several; an unknown name is not an error, and
            // conditions with no Action reference are skipped by the null-conditional.
            transition.Conditions.RemoveAll(c => c.Action?.ActionName == conditionName && c.Type == ConditionType.Action);
            return this;
        } 
        
        public ITransitionConditionsBuilder DeleteConditionsAndExpressions()
        {
            var transition = GetCurrent();
            // Clears every condition of the transition, whatever its type.
            transition.Conditions.Clear();
            return this;
        }

        public ITransitionConditionsBuilder DeleteConditions()
        {
            var transition = GetCurrent();
            // Only Action entries go; expressions stay.
            transition.Conditions.RemoveAll(c => c.Type == ConditionType.Action);
            return this;
        }

        public ITransitionConditionsBuilder DeleteExpressions()
        {
            var transition = GetCurrent();
            // Only Expression entries go; action conditions stay.
            transition.Conditions.RemoveAll(c => c.Type == ConditionType.Expression);
            return this;
        }
        #endregion

        #region Expressions

        public ITransitionExpressionBuilder CreateExpression(string expression)
        {
            return Create(expression, ConditionType.Expression, _transitionExpressionBuilder);
        }

        public ITransitionExpressionBuilder CreateOrUpdateExpression(string expression)
        {
            return CreateOrUpdate(expression, ConditionType.Expression, _transitionExpressionBuilder);
        }

        public ITransitionExpressionBuilder UpdateExpression(string expression)
        {
            return Update(expression, ConditionType.Expression, _transitionExpressionBuilder);
        }

        public ITransitionConditionsBuilder DeleteExpression(string expression)
        {
            var transition = GetCurrent();
            // Matches exact ordinal text, so "x > 1" does not remove "x>1".
            transition.Conditions.RemoveAll(c => c.Expression == expression && c.Type == ConditionType.Expression);
            return this;
        } 
        #endregion

        #region Collaction
        public ITransitionConditionsBuilder ConcatConditionsByAnd()
        {
            var transition = GetCurrent();
            // Sets only how the transition's conditions combine; the conditions themselves are
            // untouched.
            transition.ConditionsConcatenationType = ConcatenationType.And;
            return this;
        }

        public ITransitionConditionsBuilder ConcatConditionsByOr()
        {
            var transition = GetCurrent();
            transition.ConditionsConcatenationType = ConcatenationType.Or;
            return this;
        } 
        #endregion

        private T Create<T>(string conditionValue, ConditionType type, T builder) where T : TransitionConditionsBuilderWrapper<ConditionDefinition>
        {
            TransitionDefinition transition = GetCurrent();

            ConditionDefinition conditionDefinition = GetConditionDefinition(conditionValue, type, transition);

            // The check uses both type and value, so an action and an expression with the same
            // text do not clash.
            if (conditionDefinition != null)
                throw new TransitionConditionAlreadyExistsException(type, transition.Name, conditionValue, ProcessDefinition.Name);

            // The condition is built before it is added, so an unsupported type throws and leaves
            // the list unchanged.
            ConditionDefinition newCondition = CreateNewCondition(conditionValue, type);

            transition.Conditions.Add(newCondition);

            // Pointing the shared child builder at the new condition is what makes its later
            // option calls apply to it.
            builder.Current = newCondition;

            return builder;
        }

        private T CreateOrUpdate<T>(string conditionValue, ConditionType type, T builder) where T : TransitionConditionsBuilderWrapper<ConditionDefinition>
        {
            TransitionDefinition transition = GetCurrent();

            ConditionDefinition conditionDefinition = GetConditionDefinition(conditionValue, type, transition);

            // A match is reused as is; its existing settings stay and nothing is added.
            if (conditionDefinition != null)
            {
                builder.Current = conditionDefinition;
                return builder;
            }

            ConditionDefinition newCondition = CreateNewCondition(conditionValue, type);

            transition.Conditions.Add(newCondition);

            builder.Current = newCondition;

            return builder;
        }

        private static ConditionDefinition GetConditionDefinition(string conditionValue, ConditionType type, TransitionDefinition transition)
        {
            // Returns the first match; any type other than Action or Expression never matches, so
            // only those two can be found.
            return transition.Conditions.FirstOrDefault(c => c.Type == type &&
                                                             ((c.Type == ConditionType.Action && c.Action?.ActionName == conditionValue) ||
                                                                 (c.Type == ConditionType.Expression && c.Expression == conditionValue)));
        }

        private T Update<T>(string conditionValue, ConditionType type, T builder) where T : TransitionConditionsBuilderWrapper<ConditionDefinition>
        {
            TransitionDefinition transition = GetCurrent();

            ConditionDefinition conditionDefinition = GetConditionDefinition(conditionValue, type, transition);

            // Update never adds; a missing condition throws with the transition and scheme names.
            if (conditionDefinition == null)
                throw new TransitionConditionNotFoundException(type, transition.Name, conditionValue, ProcessDefinition.Name);

            builder.Current = conditionDefinition;

            return builder;
        }

        private static ConditionDefinition CreateNewCondition(string conditionValue, ConditionType type)
        {
            var newCondition = new ConditionDefinition
            {
                Type = type,
            };

            // For example, type Action with "CheckBudget" sets Action.ActionName to "CheckBudget",
            // while Expression stores the text in Expression; any other type throws
            // ArgumentOutOfRangeException.
            switch (type)
            {
                case ConditionType.Action:
                    newCondition.Action = new ActionDefinitionReference
                    {
                        ActionName = conditionValue
                    };
                    break;
                case ConditionType.Expression:
                    newCondition.Expression = conditionValue;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            return newCondition;
        }
    }
}
