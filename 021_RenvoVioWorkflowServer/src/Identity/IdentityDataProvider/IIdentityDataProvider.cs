using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Identity.IdentityDataProvider
{
    /// <summary>
    /// Contains operations to work with users and roles in some backing store.
    /// </summary>
    internal interface IIdentityDataProvider
    {
        /// <summary>
        /// Checks the connection to the backing store.
        /// </summary>
        /// <returns>True if the connection is established.</returns>
        bool TestConnection();

        /// <summary>
        /// Returns list of users with their roles.
        /// </summary>
        IEnumerable<User> GetUsers();
    }
}
