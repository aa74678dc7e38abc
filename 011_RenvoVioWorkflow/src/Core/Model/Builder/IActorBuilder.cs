/*
 * Edits an actor in fluent style: its name, its rule, an expression, and a value given as a string
 * or object or cleared. Ref captures the ActorDefinition.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IActorBuilder : IProcessDefinitionBuilder
    {
        IActorBuilder Ref(out ActorDefinition actorDefinition);
        IActorBuilder Name(string name);
        IActorBuilder Rule(string rule);
        IActorBuilder Value(string value);
        IActorBuilder Expression(string expression);
        IActorBuilder Value(object value);
        IActorBuilder ClearValue();
    }
}
