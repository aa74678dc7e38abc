/*
 * Byte-backed authentication kinds: password 0, domain 1, external 2.
 */
namespace RenvoVio.WorkflowServer.Identity
{
    public enum AuthTypes : byte
    {
        Password = 0,
        Domain = 1,
        External = 2
    }
}
