using System.Collections.Generic;

using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    /// <summary>
    /// Supplies users as a sequence; this contract has no filtering or paging.
    /// </summary>
    public interface IIdentityDataProvider
    {
        IEnumerable<User> GetUsers();
    }
}
