using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Provider for perform common actions with WorkflowForms
    /// </summary>
    public interface IFormDataProvider
    {
        /// <summary>
        /// Get the latest active (not deleted) version of form or get form by version.
        /// </summary>
        /// <param name="name">Name of form</param>
        /// <param name="version">Specific version of the form</param>
        /// <param name="tenantId">Tenant Id for multitenant sutiations</param>
        /// <returns>The form with given name and given version</returns>
        Task<WorkflowForm> GetFormAsync(string name, int? version = null, string tenantId = null);

        /// <summary>
        /// tenantId defaults to null in every member of this interface.
        /// </summary>
        Task<List<string>> GetFormNamesAsync(string tenantId = null);

        /// <summary>
        /// Get the list of form versions with given name
        /// </summary>
        /// <param name="name">Name of form</param>
        /// <param name="tenantId">Tenant Id for multitenant sutiations</param>
        Task<List<int>> GetFormVersionsAsync(string name, string tenantId = null);

        /// <summary>
        /// version is optional here, while CreateNewFormIfNotExistsAsync takes no version at all.
        /// </summary>
        Task<WorkflowForm> CreateNewFormVersionAsync(
            string name,
            string defaultDefinition,
            int? version = null,
            string tenantId = null
        );

        Task<WorkflowForm> CreateNewFormIfNotExistsAsync(
            string name,
            string defaultDefinition,
            string tenantId = null
        );

        /// <summary>
        /// Update Form data.
        /// </summary>
        /// <param name="name">Name of form</param>
        /// <param name="version">Version of form</param>
        /// <param name="lockValue">Current version of lock to avoid collision</param>
        /// <param name="definition">New definition of form</param>
        /// <param name="tenantId">Tenant Id for multitenant sutiations</param>
        Task<int> UpdateFormAsync(string name, int version, int lockValue, string definition, string tenantId = null);

        /// <summary>
        /// Delete form with specific version. As a result the new latest version would be 
        /// determined and set as IsActive = true
        /// </summary>
        /// <param name="name">Name of form</param>
        /// <param name="version">Version of form</param>
        /// <param name="tenantId">Tenant Id for multitenant sutiations</param>
        Task DeleteFormVersionAsync(string name, int version, string tenantId = null);

        /// <summary>
        /// Takes no version, unlike DeleteFormVersionAsync.
        /// </summary>
        Task DeleteFormAsync(string name, string tenantId = null);
    }
}
