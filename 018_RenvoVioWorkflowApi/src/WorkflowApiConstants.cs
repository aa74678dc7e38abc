namespace RenvoVio.Workflow.Api;

public static class WorkflowApiConstants
{
    /// <summary>
    /// Global parameter types that hold credentials or signing settings of the server (LDAP,
    /// the authorization servers, security); the generic Global Parameters API hides them.
    /// </summary>
    public static readonly string[] DefaultProtectedGlobalParameterTypes =
        ["LDAPConf", "OpenIddictServer", "IdentityServer", "Security"];
}
