/*
 * Chooses between two scheme parsing modes, Strict and Soft.
 */
namespace RenvoVio.Workflow.Core.Builder
{
    public enum SchemeParsingType
    {
        Strict,
        Soft
    }
}
