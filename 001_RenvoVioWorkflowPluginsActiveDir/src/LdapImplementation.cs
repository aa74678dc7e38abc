/*
 * Two named choices of LDAP back end: DirectoryServices or NovellLdap.
 */
namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    public enum LdapImplementation
    {
        DirectoryServices,
        NovellLdap
    }
}
