/*
 * Declares an empty internal class that has no members.
 */
namespace RenvoVio.WorkflowServer.Plugins;

internal class Fake
{
}
