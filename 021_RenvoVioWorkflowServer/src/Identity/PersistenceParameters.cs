/*
 * Names the persistent parameter key that stores a creator identity.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public static class PersistenceParameters
    {
        public const string CreatorIdentity = "creatorIdentity";
    }
}
