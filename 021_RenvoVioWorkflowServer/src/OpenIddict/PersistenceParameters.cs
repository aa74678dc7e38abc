/*
 * Shared parameter key constant, so callers reference one string instead of repeating the literal.
 */
namespace RenvoVio.WorkflowServer.OpenIddict
{
    public static class PersistenceParameters
    {
        public const string CreatorIdentity = "creatorIdentity";
    }
}
