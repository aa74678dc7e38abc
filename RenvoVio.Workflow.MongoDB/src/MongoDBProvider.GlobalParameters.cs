using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using SortDirection = RenvoVio.Workflow.Core.Persistence.SortDirection;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Global parameters (WorkflowGlobalParameter): values stored as JSON text under a type and a
    /// name, unique per tenant. The plain members work on the parameters that are not tenant
    /// specific (TenantId null), the tenant members on those of the tenant of the key or scope,
    /// matched exactly.
    /// </summary>
    public partial class MongoDBProvider
    {
        /// <summary>
        /// Sort fields that name a field of the document; any other field sorts by that property of
        /// the stored JSON value.
        /// </summary>
        private static readonly string[] GlobalParameterSortFields = { "Id", "Type", "Name", "Value", "TenantId" };

        private static FilterDefinitionBuilder<WorkflowGlobalParameterEntity> GlobalParameterFilter => Builders<WorkflowGlobalParameterEntity>.Filter;

        #region Global parameters

        public Task<T> LoadGlobalParameterAsync<T>(string type, string name)
        {
            return LoadGlobalParameterValueAsync<T>(null, type, name);
        }

        public async Task<List<T>> LoadGlobalParametersAsync<T>(string type, Sorting sort = null)
        {
            var rows = await SelectGlobalParametersAsync(null, type, sort, null).ConfigureAwait(false);
            return rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList();
        }

        public Task SaveGlobalParameterAsync<T>(string type, string name, T value)
        {
            return SaveGlobalParameterValueAsync(null, type, name, value);
        }

        public Task DeleteGlobalParametersAsync(string type, string name = null)
        {
            return DeleteGlobalParameterDocumentsAsync(null, type, name);
        }

        #endregion

        #region Tenant global parameters

        public Task<T> LoadTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return LoadGlobalParameterValueAsync<T>(key.TenantId, key.Type, key.Name);
        }

        public async Task<List<T>> LoadTenantGlobalParametersAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, null).ConfigureAwait(false);
            return rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList();
        }

        public async Task<Dictionary<string, T>> LoadTenantGlobalParametersWithNamesAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, null).ConfigureAwait(false);
            return rows.ToDictionary(row => row.Name, row => DeserializeGlobalParameter<T>(row.Value));
        }

        public async Task<PagedResponse<T>> LoadTenantGlobalParametersWithPagingAsync<T>(TenantGlobalParameterScope scope, Paging paging, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, paging).ConfigureAwait(false);
            var count = await GlobalParameters.CountDocumentsAsync(GlobalParameterScopeFilter(scope.TenantId, scope.Type)).ConfigureAwait(false);

            return new PagedResponse<T>
            {
                Data = rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList(),
                Count = (int) count
            };
        }

        public Task SaveTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key, T value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return SaveGlobalParameterValueAsync(key.TenantId, key.Type, key.Name, value);
        }

        public Task DeleteTenantGlobalParameterAsync(TenantGlobalParameterKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return DeleteGlobalParameterDocumentsAsync(key.TenantId, key.Type, key.Name);
        }

        public Task DeleteTenantGlobalParametersAsync(TenantGlobalParameterScope scope)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            return DeleteGlobalParameterDocumentsAsync(scope.TenantId, scope.Type, null);
        }

        #endregion

        #region Storage

        private static FilterDefinition<WorkflowGlobalParameterEntity> GlobalParameterScopeFilter(string tenantId, string type)
        {
            return GlobalParameterFilter.Eq(p => p.Type, type) & GlobalParameterFilter.Eq(p => p.TenantId, tenantId);
        }

        private async Task<T> LoadGlobalParameterValueAsync<T>(string tenantId, string type, string name)
        {
            var value = (await GlobalParameters.Find(GlobalParameterScopeFilter(tenantId, type) & GlobalParameterFilter.Eq(p => p.Name, name))
                .FirstOrDefaultAsync().ConfigureAwait(false))?.Value;

            return value == null ? default : DeserializeGlobalParameter<T>(value);
        }

        /// <summary>
        /// The names and JSON values of the parameters of the type, in the order of the sorting
        /// (by name without one), one page when paging is given. A field of the document is sorted
        /// by the server; a property of the JSON value is not known to it, so then the parameters of
        /// the type are read and sorted here.
        /// </summary>
        private async Task<List<(string Name, string Value)>> SelectGlobalParametersAsync(string tenantId, string type, Sorting sort, Paging paging)
        {
            if (IsEmptyPage(paging))
                return new List<(string Name, string Value)>();

            var find = GlobalParameters.Find(GlobalParameterScopeFilter(tenantId, type));
            var valueProperty = GlobalParameterValueProperty(sort);

            if (valueProperty == null)
            {
                var stored = await Page(find.Sort(GlobalParameterSort(sort)), paging).ToListAsync().ConfigureAwait(false);
                return stored.Select(p => (p.Name, p.Value)).ToList();
            }

            var all = await find.Sort(GlobalParameterSort(null)).ToListAsync().ConfigureAwait(false);
            IEnumerable<WorkflowGlobalParameterEntity> sorted = OrderByValueProperty(all, valueProperty, sort.SortDirection == SortDirection.Desc);
            if (paging != null)
            {
                sorted = sorted.Skip(paging.SkipCount()).Take(paging.PageSize);
            }

            return sorted.Select(p => (p.Name, p.Value)).ToList();
        }

        /// <summary>
        /// The property of the JSON value the sorting names; null when it names a field of the
        /// document (any case) or there is no sorting.
        /// </summary>
        private static string GlobalParameterValueProperty(Sorting sort)
        {
            if (string.IsNullOrEmpty(sort?.FieldName))
                return null;

            return GlobalParameterSortFields.Any(f => string.Equals(f, sort.FieldName, StringComparison.OrdinalIgnoreCase)) ? null : sort.FieldName;
        }

        /// <summary>
        /// The sort of a field of the document; name and id break ties so pages do not overlap.
        /// </summary>
        internal static SortDefinition<WorkflowGlobalParameterEntity> GlobalParameterSort(Sorting sort)
        {
            var builder = Builders<WorkflowGlobalParameterEntity>.Sort;
            var sorts = new List<SortDefinition<WorkflowGlobalParameterEntity>>();

            var field = string.IsNullOrEmpty(sort?.FieldName)
                ? null
                : GlobalParameterSortFields.FirstOrDefault(f => string.Equals(f, sort.FieldName, StringComparison.OrdinalIgnoreCase));
            if (field != null && field != "Name" && field != "Id")
            {
                sorts.Add(sort.SortDirection == SortDirection.Desc ? builder.Descending(field) : builder.Ascending(field));
            }

            sorts.Add(field == "Name" && sort.SortDirection == SortDirection.Desc ? builder.Descending(p => p.Name) : builder.Ascending(p => p.Name));
            sorts.Add(field == "Id" && sort.SortDirection == SortDirection.Desc ? builder.Descending(p => p.Id) : builder.Ascending(p => p.Id));
            return builder.Combine(sorts);
        }

        /// <summary>
        /// Orders by the property of the JSON values as PostgreSQL orders ->> texts: by their text,
        /// values without the property last in ascending order; the order by name stays for ties.
        /// </summary>
        internal static IEnumerable<WorkflowGlobalParameterEntity> OrderByValueProperty(IEnumerable<WorkflowGlobalParameterEntity> parameters, string property, bool descending)
        {
            string KeyOf(WorkflowGlobalParameterEntity parameter)
            {
                var token = string.IsNullOrEmpty(parameter.Value) ? null : JToken.Parse(parameter.Value);
                var value = token is JObject json ? json[property] : null;
                return value == null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.String ? (string) value : value.ToString(Formatting.None);
            }

            var comparer = Comparer<string>.Create((left, right) =>
                left == null ? (right == null ? 0 : 1) : right == null ? -1 : string.CompareOrdinal(left, right));

            return descending
                ? parameters.OrderByDescending(KeyOf, comparer)
                : parameters.OrderBy(KeyOf, comparer);
        }

        /// <summary>
        /// Replaces the value of the stored parameter or inserts it; the unique index on type, name
        /// and tenant stores a parameter once, and a save that loses the race to insert it updates it.
        /// </summary>
        private async Task SaveGlobalParameterValueAsync<T>(string tenantId, string type, string name, T value)
        {
            var json = JsonConvert.SerializeObject(value, typeof(T), ParametersSerializer.Settings);
            var filter = GlobalParameterScopeFilter(tenantId, type) & GlobalParameterFilter.Eq(p => p.Name, name);
            var update = Builders<WorkflowGlobalParameterEntity>.Update
                .Set(p => p.Value, json)
                .SetOnInsert(p => p.Id, Guid.NewGuid());

            try
            {
                await GlobalParameters.UpdateOneAsync(filter, update, new UpdateOptions {IsUpsert = true}).ConfigureAwait(false);
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                await GlobalParameters.UpdateOneAsync(filter, update).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes the parameter of the type and name, or every one of the type when name is null.
        /// </summary>
        private async Task DeleteGlobalParameterDocumentsAsync(string tenantId, string type, string name)
        {
            var filter = GlobalParameterScopeFilter(tenantId, type);
            if (name != null)
            {
                filter &= GlobalParameterFilter.Eq(p => p.Name, name);
            }

            await GlobalParameters.DeleteManyAsync(filter).ConfigureAwait(false);
        }

        private static T DeserializeGlobalParameter<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, ParametersSerializer.Settings);
        }

        #endregion
    }
}
