/*
 * Binds tenant global parameter storage calls to one tenant id. Each method turns a type, or a
 * type and a name, into a scope or key carrying that tenant id and passes it to the persistence
 * provider, returning the provider's task unchanged. Scopes address all parameters of a type; keys
 * address a single parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Provides access to tenant global parameters (common settings).
    /// </summary>
    public sealed class TenantGlobalParameterApi
    {
        private readonly IPersistenceProvider _persistenceProvider;
        private readonly string _tenantId;

        public TenantGlobalParameterApi(IPersistenceProvider persistenceProvider, string tenantId)
        {
            _persistenceProvider = persistenceProvider ?? throw new ArgumentNullException(nameof(persistenceProvider));
            // Blank or whitespace ids become null, which per the key's contract addresses
            // parameters shared by all tenants; "" and " " both map there.
            _tenantId = string.IsNullOrWhiteSpace(tenantId) ? null : tenantId;
        }

        public string TenantId => _tenantId;

        public Task SaveAsync<T>(string type, string name, T value)
        {
            return _persistenceProvider.SaveTenantGlobalParameterAsync(CreateKey(type, name), value);
        }

        public Task<T> LoadAsync<T>(string type, string name)
        {
            return _persistenceProvider.LoadTenantGlobalParameterAsync<T>(CreateKey(type, name));
        }

        public Task<Dictionary<string, T>> LoadWithNamesAsync<T>(string type, Sorting sort = null)
        {
            return _persistenceProvider.LoadTenantGlobalParametersWithNamesAsync<T>(CreateScope(type), sort);
        }

        public Task<List<T>> LoadValuesAsync<T>(string type, Sorting sort = null)
        {
            return _persistenceProvider.LoadTenantGlobalParametersAsync<T>(CreateScope(type), sort);
        }

        public Task<PagedResponse<T>> LoadWithPagingAsync<T>(string type, Paging paging, Sorting sort = null)
        {
            return _persistenceProvider.LoadTenantGlobalParametersWithPagingAsync<T>(CreateScope(type), paging, sort);
        }

        public Task DeleteAsync(string type, string name = null)
        {
            // A null name deletes every parameter of the type in this tenant scope; a given name
            // deletes only that one key.
            return name == null
                ? _persistenceProvider.DeleteTenantGlobalParametersAsync(CreateScope(type))
                : _persistenceProvider.DeleteTenantGlobalParameterAsync(CreateKey(type, name));
        }

        /// <summary>
        /// These builders run before the provider is called and the public methods are not async,
        /// so a null type or name throws ArgumentNullException directly to the caller rather than
        /// faulting the returned task.
        /// </summary>
        private TenantGlobalParameterScope CreateScope(string type)
        {
            return new TenantGlobalParameterScope
            {
                Type = type ?? throw new ArgumentNullException(nameof(type)),
                TenantId = _tenantId
            };
        }

        private TenantGlobalParameterKey CreateKey(string type, string name)
        {
            return new TenantGlobalParameterKey
            {
                Type = type ?? throw new ArgumentNullException(nameof(type)),
                TenantId = _tenantId,
                Name = name ?? throw new ArgumentNullException(nameof(name))
            };
        }
    }
}
