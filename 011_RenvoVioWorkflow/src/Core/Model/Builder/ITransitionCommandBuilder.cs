/*
 * Adds actor restrictions to a command-triggered transition, each given by an ActorDefinition and
 * a RestrictionType. The Concat methods choose And or Or separately for the allow group and for
 * the restrict group.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionCommandBuilder : ITransitionBuilder, IProcessDefinitionBuilder
    {
        ITransitionCommandBuilder CreateRestriction(ActorDefinition actorDefinition, RestrictionType restrictionType);

        ITransitionCommandBuilder CreateOrUpdateRestriction(
            ActorDefinition actorDefinition,
            RestrictionType restrictionType
        );

        ITransitionCommandBuilder UpdateRestriction(
            ActorDefinition actorDefinition,
            RestrictionType restrictionType
        );

        /// <summary>
        /// Unlike the other restriction methods, DeleteRestriction takes only the actor, with no
        /// RestrictionType.
        /// </summary>
        ITransitionCommandBuilder DeleteRestriction(ActorDefinition actorDefinition);

        ITransitionCommandBuilder ConcatAllowByAnd();

        ITransitionCommandBuilder ConcatAllowByOr();

        ITransitionCommandBuilder ConcatRestrictByAnd();

        ITransitionCommandBuilder ConcatRestrictByOr();
    }
}
