using RenvoVio.WorkflowServer.Model;
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Identity.Sync
{
    /// <summary>
    /// Batches pending user creations, user updates and credential login changes so that
    /// DirectoryAccessSync can apply them in one database sync call.
    /// </summary>
    public class UserSync
    {
        public List<User> UsersToUpdate { get; set; } = new List<User>();
        public List<Credential> CredentialsToUpdate { get; set; } = new List<Credential>();
        public List<User> UsersToCreate { get; set; } = new List<User>();
    }
}
