/*
 * Contract for a source that supplies the full set of users as a sequence.
 */
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.OpenIddict.IdentityDataProvider
{
    public interface IIdentityDataProvider
    {
        IEnumerable<User> GetUsers();
    }
}
