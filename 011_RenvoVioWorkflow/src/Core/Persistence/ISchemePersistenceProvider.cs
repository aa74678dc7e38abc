using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Stores the schemes: the designer schemes by code (WorkflowScheme) and the schemes that
    /// processes run on by id (WorkflowProcessScheme). A tenantId of null means the scheme is not
    /// tenant specific.
    /// </summary>
    public interface ISchemePersistenceProvider<TSchemeMedium> where TSchemeMedium : class
    {
        /// <summary>
        /// Returns the process scheme the process runs on; throws ProcessNotFoundException or SchemeNotFoundException when missing.
        /// </summary>
        Task<SchemeDefinition<TSchemeMedium>> GetProcessSchemeByProcessIdAsync(Guid processId);

        /// <summary>
        /// Returns the process scheme with the id; throws SchemeNotFoundException when missing.
        /// </summary>
        Task<SchemeDefinition<TSchemeMedium>> GetProcessSchemeBySchemeIdAsync(Guid schemeId);

        /// <summary>
        /// Returns the process scheme of the code under the root scheme (null for a top-level scheme), skipping obsolete ones when ignoreObsolete is true; throws SchemeNotFoundException when none is found.
        /// </summary>
        Task<SchemeDefinition<TSchemeMedium>> GetProcessSchemeWithParametersAsync(string schemeCode, Guid? rootSchemeId, bool ignoreObsolete, string tenantId);

        /// <summary>
        /// Returns the designer scheme of the code; throws SchemeNotFoundException when missing.
        /// </summary>
        Task<TSchemeMedium> GetSchemeAsync(string code, string tenantId);

        /// <summary>
        /// Stores a new process scheme and returns it; when a scheme of the same code, root and defining parameters is already stored, that one is returned instead.
        /// </summary>
        Task<SchemeDefinition<TSchemeMedium>> SaveSchemeAsync(SchemeDefinition<TSchemeMedium> scheme);

        /// <summary>
        /// Inserts or replaces the designer scheme of the code with its inlining flag, inlined scheme codes and tags.
        /// </summary>
        Task SaveSchemeAsync(string schemeCode, bool canBeInlined, List<string> inlinedSchemes, string scheme, List<string> tags, string tenantId);

        /// <summary>
        /// Inserts the process scheme, or replaces the stored one with the same id.
        /// </summary>
        Task UpsertSchemeAsync(SchemeDefinition<TSchemeMedium> scheme);

        /// <summary>
        /// Marks every process scheme of the code, and the subprocess schemes under it, as obsolete.
        /// </summary>
        Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId);

        /// <summary>
        /// Returns the codes of the designer schemes that can be inlined.
        /// </summary>
        Task<List<string>> GetInlinedSchemeCodesAsync(string tenantId);

        /// <summary>
        /// Returns the codes of the designer schemes that inline the scheme of the code.
        /// </summary>
        Task<List<string>> GetRelatedByInliningSchemeCodesAsync(string schemeCode, string tenantId);

        /// <summary>
        /// Adds the tags to the designer scheme, in the stored tag list and in the scheme text.
        /// </summary>
        Task AddSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        /// <summary>
        /// Removes the tags from the designer scheme, in the stored tag list and in the scheme text.
        /// </summary>
        Task RemoveSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        /// <summary>
        /// Replaces the tags of the designer scheme, in the stored tag list and in the scheme text.
        /// </summary>
        Task SetSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        /// <summary>
        /// Replaces the tags of the designer scheme that is not tenant specific.
        /// </summary>
        Task SetSchemeTagsAsync(string schemeCode, IEnumerable<string> tags);

        /// <summary>
        /// Returns the codes of the designer schemes that have any of the tags.
        /// </summary>
        Task<List<string>> SearchSchemesByTagsAsync(string tenantId, IEnumerable<string> tags);
    }
}
