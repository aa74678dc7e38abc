using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host lookup of the identity ids in a role; null or empty means nobody.
    /// </summary>
    public delegate Task<IEnumerable<string>> UsersInRoleAsyncDelegate(string roleName, ProcessInstance processInstance);
}
