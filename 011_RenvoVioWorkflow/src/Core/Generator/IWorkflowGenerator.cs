/*
 * Declares async generation of a scheme, in a caller-chosen class type, from a scheme code and an
 * optional tenant id.
 */
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Generator
{
    public interface IWorkflowGenerator<TSchemeMedium> where TSchemeMedium : class
    {
        Task<TSchemeMedium> GenerateAsync(string schemeCode, string? tenantId = null);
    }
}
