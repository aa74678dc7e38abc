using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Cache;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Builder
{
    /// <summary>
    /// Builds process definitions and process instances from stored or generated schemes; the
    /// runtime reaches its schemes through it.
    /// </summary>
    public interface IWorkflowBuilder
    {
        /// <summary>
        /// Must be set before the builder parses schemes or creates instances.
        /// </summary>
        WorkflowRuntime Runtime { get; set; }

        /// <summary>
        /// Returns the built scheme with the id.
        /// </summary>
        Task<ProcessDefinition> GetProcessSchemeAsync(Guid schemeId);

        /// <summary>
        /// Returns the current built scheme with the code; a missing scheme is generated and saved.
        /// </summary>
        Task<ProcessDefinition> GetProcessSchemeAsync(string schemeCode, string tenantId = null);

        /// <summary>
        /// Creates a process instance on the current scheme with the code.
        /// </summary>
        Task<ProcessInstance> CreateNewProcessAsync(Guid processId, string schemeCode, string tenantId);

        /// <summary>
        /// Creates a subprocess instance of the parent, started by the transition.
        /// </summary>
        Task<ProcessInstance> CreateNewSubprocessAsync(Guid processId, ProcessInstance parentProcessInstance, TransitionDefinition startingTransition);

        /// <summary>
        /// Returns the instance of an existing process with its scheme.
        /// </summary>
        Task<ProcessInstance> GetProcessInstanceAsync(Guid processId);

        /// <summary>
        /// Generates, builds and saves a new version of the scheme with the code.
        /// </summary>
        Task<ProcessDefinition> CreateNewProcessSchemeAsync(string schemeCode, string tenantId = null);

        /// <summary>
        /// Cuts the subprocess scheme of the transition from the parent scheme and saves it.
        /// </summary>
        Task<ProcessDefinition> CreateNewSubprocessSchemeAsync(ProcessDefinition parentProcessScheme, TransitionDefinition startingTransition);

        /// <summary>
        /// Sets the cache for parsed schemes and turns caching on.
        /// </summary>
        void SetCache(IParsedProcessCache cache);

        /// <summary>
        /// Clears the cache and turns caching off.
        /// </summary>
        void RemoveCache();

        /// <summary>
        /// Marks the stored process schemes with the code as obsolete.
        /// </summary>
        Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId = null);

        /// <summary>
        /// Returns the designer scheme with the code, parsed but not built.
        /// </summary>
        Task<ProcessDefinition> GetProcessSchemeForDesignerAsync(string code, string tenantId = null);

        /// <summary>
        /// Saves the designer scheme after its build steps pass; returns success, the errors and
        /// the name of the failed build step.
        /// </summary>
        Task<(bool, List<string>, string)> SaveProcessSchemeAsync(string schemeCode, ProcessDefinition pd);

        /// <summary>
        /// Runs the build steps on a copy of the definition; returns the codes of the inlined
        /// schemes, the errors and the name of the failed build step.
        /// </summary>
        Task<(List<string>, List<string>, string)> GetInlineSchemesAsync(ProcessDefinition pd);

        /// <summary>
        /// Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.
        /// </summary>
        [Obsolete("Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.")]
        Task UpsertProcessInstanceScheme(ProcessDefinition pd);

        /// <summary>
        /// Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.
        /// </summary>
        [Obsolete("Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.")]
        void RemoveSchemeFromCache(Guid schemeId);

        /// <summary>
        /// Parses the scheme text without building it.
        /// </summary>
        ProcessDefinition Parse(string scheme, SchemeParsingType schemeParsingType = SchemeParsingType.Strict);

        /// <summary>
        /// Serializes the definition to scheme text.
        /// </summary>
        string Serialize(ProcessDefinition processDefinition);

        /// <summary>
        /// Adds the build step after the system steps whose order lies in [startOrder, endOrder).
        /// </summary>
        void AddSystemBuildStepAtTheEnd(BuildStep step, int startOrder = 0, int endOrder = 1000);

        /// <summary>
        /// Adds the build step after all steps.
        /// </summary>
        void AddBuildStepAtTheEnd(BuildStep step);

        /// <summary>
        /// Adds the build step at the order within the position.
        /// </summary>
        void AddBuildStep(int order, BuildStepPosition buildStepPosition, BuildStep step);

        bool ContainsBuildStep(string name);

        Task<List<string>> GetInlinedSchemeCodesAsync(string tenantId = null);

        /// <summary>
        /// Returns the non-system parameters of every scheme that can be inlined, by scheme code.
        /// </summary>
        Task<Dictionary<string, ParameterDefinition[]>> GetInlinedSchemeParametersAsync(string tenantId = null);

        Task<List<string>> GetRelatedByInliningSchemeCodesAsync(string schemeCode, string tenantId = null);

        /// <summary>
        /// Generates the scheme with the code and parses it, without saving it.
        /// </summary>
        Task<ProcessDefinition> GenerateProcessDefinitionAsync(string schemeCode, string tenantId = null);

        Task AddSchemeTagsAsync(string schemeCode, IEnumerable<string> tags);

        Task AddSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        Task RemoveSchemeTagsAsync(string schemeCode, IEnumerable<string> tags);

        Task RemoveSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        Task SetSchemeTagsAsync(string schemeCode, IEnumerable<string> tags);

        Task SetSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags);

        Task<List<string>> SearchSchemesByTagsAsync(IEnumerable<string> tags);

        Task<List<string>> SearchSchemesByTagsAsync(string tenantId, IEnumerable<string> tags);
    }
}
