/*
 * Defines the operations every integration offers the mediator: loading or parsing settings,
 * listing extra data for scheme codes, creating an integration from an uploaded stream, and
 * deleting or describing one by name. Results are returned as plain objects.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Integration.Base.Classes;

namespace RenvoVio.WorkflowServer.Integration.Base.Interfaces
{
    /// <summary>
    /// Default integration interface
    /// </summary>
    public interface IServiceIntegration
    {
        Task<ServiceIntegrationSettings> LoadSettingsFromDatabase(WorkflowServerRuntime workflowServerRuntime, string integrationName);
        /// <summary>
        /// The mediator calls this on the raw form JSON before create and download requests, so the
        /// worker decides the concrete settings type.
        /// </summary>
        ServiceIntegrationSettings ParseSettingsFromJson(string jsonData);

        Task<object> LoadAdditionalDataAsync(WorkflowServerRuntime wsRuntime,
            List<string> schemeCodes);
        
        Task<object> CreateAsync(WorkflowServerRuntime wsRuntime, Stream fileStream,
            ServiceIntegrationSettings integrationSettings);

        Task<object> DeleteAsync(WorkflowServerRuntime wsRuntime, string integrationName);
        Task<object> GetMoreInfoAsync(WorkflowServerRuntime workflowServerRuntime, string integrationName);
    }
}
