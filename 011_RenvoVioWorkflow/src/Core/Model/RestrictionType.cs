/*
 * Says whether a restriction entry allows or restricts its target.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum RestrictionType
    {
        Allow,
        Restrict
    }
}
