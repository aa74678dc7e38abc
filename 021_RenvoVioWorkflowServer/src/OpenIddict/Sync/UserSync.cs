/*
 * Batches the users to create, users to update and credentials to update that an import passes to
 * SyncUsersAsync.
 */
using System.Collections.Generic;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.OpenIddict.Sync
{
    public class UserSync
    {
        public List<User> UsersToUpdate { get; set; } = new();
        public List<Credential> CredentialsToUpdate { get; set; } = new();
        public List<User> UsersToCreate { get; set; } = new();
    }
}
