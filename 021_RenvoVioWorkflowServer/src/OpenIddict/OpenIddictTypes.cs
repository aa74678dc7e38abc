/*
 * Identity constants for the authorization server: the admin subject, the client ids and the
 * authentication scheme name. It also defines a byte-backed enum of auth types and the contract
 * that turns an external provider's identity into a User.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.OpenIddict;

public static class AdminAccount
{
    public const string Subject = "admin";
}

/// <summary>
/// Password is 0 and so it is the default.
/// </summary>
public enum AuthTypes : byte
{
    Password,
    Domain,
    External
}

public static class Clients
{
    public const string Admin = "admin";

    public const string WorkflowApi = "workflowapi";

    public const string Mobile = "mobile";
}

public static class AuthenticationSchemes
{
    public const string WorkflowServer = "WorkflowServer";
}

public interface IExternalCredentialsProcessor
{
    /// <summary>
    /// Receives the provider name, the user id, the claims and the tenant id, and returns the
    /// matching User.
    /// </summary>
    public Task<User> UserFromCredentialsAsync(string provider, string userId, IEnumerable<Claim> claims, string tenantId);
}
