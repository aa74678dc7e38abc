using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Parser
{
    /// <summary>
    /// Provides custom parsers for schemas
    /// </summary>
    /// <typeparam name="TSchemeMedium">Type of schema</typeparam>
    public interface IWorkflowParser<TSchemeMedium>
        where TSchemeMedium : class
    {
        /// <summary>
        /// Convert from schemaMedium to ProcessDefinition
        /// </summary>
        /// <param name="workflowRuntime">Runtime for doing additional actions</param>
        /// <param name="schemeMedium">Schema in TSchemeMedium-type</param>
        /// <param name="schemeParsingType">Flag of schema parsing</param>
        /// <returns>ProcessDefinition object (internal type of process)</returns>
        ProcessDefinition Parse(
            WorkflowRuntime workflowRuntime,
            TSchemeMedium schemeMedium,
            SchemeParsingType schemeParsingType = SchemeParsingType.Strict
        );

        /// <summary>
        /// Convert from string XML schema to ProcessDefinition
        /// </summary>
        /// <param name="workflowRuntime">Runtime for doing additional actions</param>
        /// <param name="scheme">Scheme in string (XML) attribute (encoded process)</param>
        /// <param name="schemeParsingType">Flag of schema parsing</param>
        /// <returns>ProcessDefinition object (internal type of process)</returns>
        ProcessDefinition Parse(
            WorkflowRuntime workflowRuntime,
            string scheme,
            SchemeParsingType schemeParsingType = SchemeParsingType.Strict);

        /// <summary>
        /// Convert the ProcessDefinition object to TSchemeMedium schema
        /// </summary>
        /// <param name="processDefinition">ProcessDefinition object (internal type of process)</param>
        /// <returns>Schema in TSchemeMedium-type</returns>
        TSchemeMedium SerializeToSchemeMedium(ProcessDefinition processDefinition);

        /// <summary>
        /// Convert the ProcessDefinition object to string (XML) schema
        /// </summary>
        /// <param name="processDefinition">ProcessDefinition object (internal type of process)</param>
        /// <returns>Scheme in string (XML) attribute (encoded process)</returns>
        string SerializeToString(ProcessDefinition processDefinition);
    }
}
