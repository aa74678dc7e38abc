/*
 * Edits an inline activity in fluent style: the scheme code it refers to, input and output
 * parameter mappings, commentary, designer position, and a Ref that captures its
 * ActivityDefinition.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Execution;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface IInlineActivityBuilder : IBaseActivityBuilder
    {
        IInlineActivityBuilder Scheme(string schemeCode);
        /// <summary>
        /// Each mapping setter has an IEnumerable overload and a params overload, so mappings can
        /// be passed as a collection or listed inline.
        /// </summary>
        IInlineActivityBuilder SetInputParameters(IEnumerable<ParameterMapping> parameterMappings);
        IInlineActivityBuilder SetInputParameters(params ParameterMapping[] parameterMappings);
        IInlineActivityBuilder SetOutputParameters(IEnumerable<ParameterMapping> parameterMappings);
        IInlineActivityBuilder SetOutputParameters(params ParameterMapping[] parameterMappings);
        IInlineActivityBuilder CreateCommentary(string comment);
        IInlineActivityBuilder AppendCommentary(string comment);
        IInlineActivityBuilder DeleteCommentary();
        IInlineActivityBuilder Ref(out ActivityDefinition activityDefinition);
        IInlineActivityBuilder SetX(int? x);
        IInlineActivityBuilder SetY(int? y);
    }
}
