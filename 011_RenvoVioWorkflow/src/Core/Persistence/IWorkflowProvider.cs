using System.Xml.Linq;
using RenvoVio.Workflow.Core.Generator;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// A persistence provider that also stores the XML schemes and generates the missing ones, so
    /// one instance serves the runtime and its workflow builder.
    /// </summary>
    public interface IWorkflowProvider : IPersistenceProvider, ISchemePersistenceProvider<XElement>, IWorkflowGenerator<XElement>
    {
    }
}
