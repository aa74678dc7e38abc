/*
 * Declares a cache of parsed process definitions keyed by scheme id, with add, nullable lookup,
 * single removal and full clear.
 */
using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Cache
{
    public interface IParsedProcessCache
    {
        void Clear();
        bool RemoveProcessDefinition(Guid schemeId);
        ProcessDefinition? GetProcessDefinitionBySchemeId(Guid schemeId);
        void AddProcessDefinition(Guid schemeId, ProcessDefinition processDefinition);
    }
}
