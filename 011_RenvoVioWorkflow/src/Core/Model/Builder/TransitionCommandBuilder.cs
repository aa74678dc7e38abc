/*
 * Edits the actor restrictions and their concatenation modes on a command-triggered transition;
 * each call reads the transition with GetCurrent and returns this builder. Restrictions are
 * matched to actors with ==. The four restriction methods differ only in how they treat an
 * existing or missing match: create throws on a duplicate, update throws when the restriction is
 * absent, create-or-update accepts either case, and delete ignores absence.
 */
using System.Linq;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionCommandBuilder : TransitionBuilderWrapper<TransitionDefinition>, ITransitionCommandBuilder
    {
        public TransitionCommandBuilder(ITransitionBuilder builder) : base(builder)
        {
        }

        public ITransitionCommandBuilder CreateRestriction(ActorDefinition actorDefinition, RestrictionType restrictionType)
        {
            var current = GetCurrent();
            // The list is created on first use, so a transition whose restrictions were cleared by
            // Auto or TriggeredByTimer can still take new ones.
            current.Restrictions ??= [];

            if (current.Restrictions.Any(r => r.Actor == actorDefinition))
            {
                // The exception carries the transition, actor and process names so the conflicting
                // pair can be identified.
                throw new TransitionRestrictionAlreadyExistsException(
                    current.Name,
                    actorDefinition.Name,
                    ProcessDefinition.Name
                );
            }

            current.Restrictions.Add(RestrictionDefinition.Create(restrictionType, actorDefinition));

            return this;
        }

        public ITransitionCommandBuilder CreateOrUpdateRestriction(ActorDefinition actorDefinition, RestrictionType restrictionType)
        {
            var current = GetCurrent();
            current.Restrictions ??= [];

            // Only the first matching restriction has its type changed.
            RestrictionDefinition restriction = current.Restrictions.FirstOrDefault(r => r.Actor == actorDefinition);
            if (restriction is not null)
            {
                restriction.Type = restrictionType;
            }
            else
            {
                current.Restrictions.Add(RestrictionDefinition.Create(restrictionType, actorDefinition));
            }

            return this;
        }

        public ITransitionCommandBuilder UpdateRestriction(ActorDefinition actorDefinition, RestrictionType restrictionType)
        {
            var current = GetCurrent();
            // A missing restriction list is treated the same as a list that has no entry for this
            // actor.
            RestrictionDefinition restriction = current.Restrictions?.FirstOrDefault(r => r.Actor == actorDefinition);
            if (restriction is null)
            {
                throw new TransitionRestrictionNotFoundException(
                    current.Name,
                    actorDefinition.Name,
                    ProcessDefinition.Name
                );
            }

            restriction.Type = restrictionType;
            return this;
        }

        public ITransitionCommandBuilder DeleteRestriction(ActorDefinition actorDefinition)
        {
            var current = GetCurrent();
            // Removes every restriction for this actor; when there is no list, the call does
            // nothing.
            current.Restrictions?.RemoveAll(r => r.Actor == actorDefinition);
            return this;
        }

        public ITransitionCommandBuilder ConcatAllowByAnd()
        {
            TransitionDefinition current = GetCurrent();
            // Allow and restrict groups each have their own concatenation setting, and these four
            // methods set them independently.
            current.AllowConcatenationType = ConcatenationType.And;
            return this;
        }

        public ITransitionCommandBuilder ConcatAllowByOr()
        {
            TransitionDefinition current = GetCurrent();
            current.AllowConcatenationType = ConcatenationType.Or;
            return this;
        }

        public ITransitionCommandBuilder ConcatRestrictByAnd()
        {
            TransitionDefinition current = GetCurrent();
            current.RestrictConcatenationType = ConcatenationType.And;
            return this;
        }

        public ITransitionCommandBuilder ConcatRestrictByOr()
        {
            TransitionDefinition current = GetCurrent();
            current.RestrictConcatenationType = ConcatenationType.Or;
            return this;
        }
    }
}
