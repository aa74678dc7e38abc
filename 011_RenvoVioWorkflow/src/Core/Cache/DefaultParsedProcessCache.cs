using System;
using System.Collections.Concurrent;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Cache
{
    /// <summary>
    /// Keeps parsed schemes in memory by scheme id for the lifetime of the builder. Every saved
    /// version of a scheme has its own id, so an entry never goes stale; it is safe for concurrent
    /// use.
    /// </summary>
    public class DefaultParsedProcessCache : IParsedProcessCache
    {
        private readonly ConcurrentDictionary<Guid, ProcessDefinition> _cache = new ConcurrentDictionary<Guid, ProcessDefinition>();

        public void Clear()
        {
            _cache.Clear();
        }

        public bool RemoveProcessDefinition(Guid schemeId)
        {
            return _cache.TryRemove(schemeId, out _);
        }

        public ProcessDefinition GetProcessDefinitionBySchemeId(Guid schemeId)
        {
            return _cache.TryGetValue(schemeId, out var processDefinition) ? processDefinition : null;
        }

        /// <summary>
        /// A definition already cached under the id is replaced.
        /// </summary>
        public void AddProcessDefinition(Guid schemeId, ProcessDefinition processDefinition)
        {
            _cache[schemeId] = processDefinition;
        }
    }
}
