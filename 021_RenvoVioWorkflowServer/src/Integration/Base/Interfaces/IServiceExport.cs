/*
 * Adds file export to the base integration contract; the mediator checks for this interface before
 * it serves a download request.
 */
using RenvoVio.WorkflowServer.Integration.Base.Classes;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Integration.Base.Interfaces
{
    /// <summary>
    ///  For a dynamic file creation
    /// </summary>
    public interface IServiceExport : IServiceIntegration
    {
        Task<object> DownloadFileAsync(WorkflowServerRuntime workflowServerRuntime,
            ServiceIntegrationSettings settings);
    }
}
