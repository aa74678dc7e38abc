/*
 * Contract for turning an external provider's user id and claims, optionally scoped to a tenant,
 * into a User asynchronously.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Identity
{
    public interface IExternalCredentialsProcessor
    {
        Task<User> UserFromCredentialsAsync(string provider, string userId, IEnumerable<Claim> claims, string tenantId = null);
    }
}
