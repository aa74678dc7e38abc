/*
 * A record with no members, exposing one shared instance; record equality makes all instances
 * equal.
 */
namespace RenvoVio.Workflow.Core.Runtime;

public record Empty
{
    public static Empty Instance { get; } = new();
}
