using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using MongoDB.Driver;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Designer schemes (WorkflowScheme, unique by code), the process schemes processes run on
    /// (WorkflowProcessScheme, keyed by id), their tags and inlining, and the generator that reads
    /// the designer scheme of a code. Tenant ids are matched exactly: null matches the documents
    /// that are not tenant specific.
    /// </summary>
    public partial class MongoDBProvider
    {
        /// <summary>
        /// The process schemes carry no defining parameters of their own yet, so every version is
        /// stored with those of an empty set.
        /// </summary>
        private static readonly string EmptyDefiningParameters = DefiningParametersSerializer.Serialize(null);

        private static FilterDefinitionBuilder<WorkflowProcessSchemeEntity> ProcessSchemeFilter => Builders<WorkflowProcessSchemeEntity>.Filter;

        private static FilterDefinitionBuilder<WorkflowSchemeDocument> SchemeFilter => Builders<WorkflowSchemeDocument>.Filter;

        #region Process schemes

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeByProcessIdAsync(Guid processId)
        {
            var process = await FindProcessAsync(processId, ProcessProjection.Include(p => p.SchemeId)).ConfigureAwait(false)
                          ?? throw new ProcessNotFoundException();

            if (process.SchemeId == null)
                throw SchemeNotFoundException.Create(processId.ToString("D"), SchemeLocation.WorkflowProcessInstance);

            var scheme = await ProcessSchemes.Find(ProcessSchemeFilter.Eq(s => s.Id, process.SchemeId.Value)).FirstOrDefaultAsync().ConfigureAwait(false);
            return scheme == null
                ? throw SchemeNotFoundException.Create(process.SchemeId.Value.ToString("D"), SchemeLocation.WorkflowProcessScheme)
                : ToSchemeDefinition(scheme);
        }

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeBySchemeIdAsync(Guid schemeId)
        {
            var scheme = await ProcessSchemes.Find(ProcessSchemeFilter.Eq(s => s.Id, schemeId)).FirstOrDefaultAsync().ConfigureAwait(false);
            return scheme == null
                ? throw SchemeNotFoundException.Create(schemeId.ToString("D"), SchemeLocation.WorkflowProcessScheme)
                : ToSchemeDefinition(scheme);
        }

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeWithParametersAsync(string schemeCode, Guid? rootSchemeId, bool ignoreObsolete, string tenantId)
        {
            var filter = ProcessSchemeIdentityFilter(schemeCode, rootSchemeId, tenantId);
            if (ignoreObsolete)
                filter &= ProcessSchemeFilter.Eq(s => s.IsObsolete, false);

            // A non-obsolete version before an obsolete one.
            var scheme = await ProcessSchemes.Find(filter).SortBy(s => s.IsObsolete).FirstOrDefaultAsync().ConfigureAwait(false);
            return scheme == null
                ? throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowProcessScheme)
                : ToSchemeDefinition(scheme);
        }

        /// <summary>
        /// Stores the scheme unless a current version of it exists, which is returned instead. The
        /// unique index on the current version makes the insert of a runtime that lost a race fail;
        /// it then returns the version the winner stored.
        /// </summary>
        public async Task<SchemeDefinition<XElement>> SaveSchemeAsync(SchemeDefinition<XElement> scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException(nameof(scheme));

            var current = ProcessSchemeIdentityFilter(scheme.SchemeCode, scheme.RootSchemeId, scheme.TenantId) & ProcessSchemeFilter.Eq(s => s.IsObsolete, false);

            var stored = await ProcessSchemes.Find(current).FirstOrDefaultAsync().ConfigureAwait(false);
            if (stored != null)
                return ToSchemeDefinition(stored);

            try
            {
                await ProcessSchemes.InsertOneAsync(ToProcessSchemeEntity(scheme)).ConfigureAwait(false);
                return scheme;
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                stored = await ProcessSchemes.Find(current).FirstOrDefaultAsync().ConfigureAwait(false);
                return stored == null ? scheme : ToSchemeDefinition(stored);
            }
        }

        public async Task UpsertSchemeAsync(SchemeDefinition<XElement> scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException(nameof(scheme));

            var entity = ToProcessSchemeEntity(scheme);
            await ProcessSchemes.ReplaceOneAsync(ProcessSchemeFilter.Eq(s => s.Id, entity.Id), entity, new ReplaceOptions {IsUpsert = true}).ConfigureAwait(false);
        }

        public async Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId)
        {
            await ProcessSchemes.UpdateManyAsync(
                ProcessSchemeFilter.Or(ProcessSchemeFilter.Eq(s => s.SchemeCode, schemeCode), ProcessSchemeFilter.Eq(s => s.RootSchemeCode, schemeCode))
                & ProcessSchemeFilter.Eq(s => s.TenantId, tenantId),
                Builders<WorkflowProcessSchemeEntity>.Update.Set(s => s.IsObsolete, true)).ConfigureAwait(false);
        }

        /// <summary>
        /// Matches the versions of one scheme: its code, its root (null for a top-level scheme),
        /// its defining parameters and its tenant.
        /// </summary>
        internal static FilterDefinition<WorkflowProcessSchemeEntity> ProcessSchemeIdentityFilter(string schemeCode, Guid? rootSchemeId, string tenantId)
        {
            return ProcessSchemeFilter.And(
                ProcessSchemeFilter.Eq(s => s.SchemeCode, schemeCode),
                ProcessSchemeFilter.Eq(s => s.RootSchemeId, rootSchemeId),
                ProcessSchemeFilter.Eq(s => s.DefiningParametersHash, HashOfDefiningParameters(EmptyDefiningParameters)),
                ProcessSchemeFilter.Eq(s => s.DefiningParameters, EmptyDefiningParameters),
                ProcessSchemeFilter.Eq(s => s.TenantId, tenantId));
        }

        private static WorkflowProcessSchemeEntity ToProcessSchemeEntity(SchemeDefinition<XElement> scheme)
        {
            return new WorkflowProcessSchemeEntity
            {
                Id = scheme.Id,
                SchemeCode = scheme.SchemeCode,
                Scheme = scheme.Scheme?.ToString(),
                IsObsolete = scheme.IsObsolete,
                RootSchemeCode = scheme.RootSchemeCode,
                RootSchemeId = scheme.RootSchemeId,
                AllowedActivities = scheme.AllowedActivities == null ? null : JsonConvert.SerializeObject(scheme.AllowedActivities),
                StartingTransition = scheme.StartingTransition,
                TenantId = scheme.TenantId,
                DefiningParameters = EmptyDefiningParameters,
                DefiningParametersHash = HashOfDefiningParameters(EmptyDefiningParameters)
            };
        }

        private static SchemeDefinition<XElement> ToSchemeDefinition(WorkflowProcessSchemeEntity scheme)
        {
            return new SchemeDefinition<XElement>(
                scheme.Id,
                scheme.RootSchemeId,
                scheme.SchemeCode,
                scheme.RootSchemeCode,
                XElement.Parse(scheme.Scheme),
                scheme.IsObsolete,
                FromJsonList(scheme.AllowedActivities),
                scheme.StartingTransition,
                scheme.TenantId);
        }

        /// <summary>
        /// Base64 of the MD5 of the serialized defining parameters: 24 characters, an index key
        /// only (the parameters themselves are compared too).
        /// </summary>
        private static string HashOfDefiningParameters(string definingParameters)
        {
            return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(definingParameters)));
        }

        private static List<string> FromJsonList(string value)
        {
            return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<List<string>>(value);
        }

        #endregion

        #region Designer schemes

        public async Task<XElement> GetSchemeAsync(string code, string tenantId)
        {
            var scheme = (await Schemes.Find(SchemeFilter.Eq(s => s.Code, code) & SchemeFilter.Eq(s => s.TenantId, tenantId))
                .FirstOrDefaultAsync().ConfigureAwait(false))?.Scheme;

            if (string.IsNullOrEmpty(scheme))
            {
                throw SchemeNotFoundException.Create(code, SchemeLocation.WorkflowScheme);
            }

            return XElement.Parse(scheme);
        }

        /// <summary>
        /// The scheme of a code is the designer scheme stored under it; throws SchemeNotFoundException when there is none.
        /// </summary>
        public Task<XElement> GenerateAsync(string schemeCode, string tenantId = null)
        {
            return GetSchemeAsync(schemeCode, tenantId);
        }

        /// <summary>
        /// Sets the fields of the engine and leaves those the server keeps in the document alone.
        /// </summary>
        public async Task SaveSchemeAsync(string schemeCode, bool canBeInlined, List<string> inlinedSchemes, string scheme, List<string> tags, string tenantId)
        {
            var update = Builders<WorkflowSchemeDocument>.Update;
            await Schemes.UpdateOneAsync(SchemeFilter.Eq(s => s.Code, schemeCode),
                update.Combine(
                    update.Set(s => s.Scheme, scheme),
                    update.Set(s => s.CanBeInlined, canBeInlined),
                    update.Set(s => s.InlinedSchemes, inlinedSchemes ?? new List<string>()),
                    update.Set(s => s.Tags, TagHelper.PrepareTagsList(tags ?? new List<string>())),
                    update.Set(s => s.TenantId, tenantId),
                    update.SetOnInsert(s => s.Id, Guid.NewGuid())),
                new UpdateOptions {IsUpsert = true}).ConfigureAwait(false);
        }

        public async Task<List<SchemeItem>> GetSchemesAsync()
        {
            var schemes = await Schemes.Find(SchemeFilter.Empty).SortBy(s => s.Code).ToListAsync().ConfigureAwait(false);

            return schemes.Select(s => new SchemeItem
            {
                Code = s.Code,
                Scheme = s.Scheme,
                CanBeInlined = s.CanBeInlined,
                InlinedSchemes = s.InlinedSchemes ?? new List<string>(),
                Tags = s.Tags ?? new List<string>()
            }).ToList();
        }

        public Task<List<string>> GetSchemeCodesAsync(string tenantId)
        {
            return SelectSchemeCodesAsync(tenantId, SchemeFilter.Empty);
        }

        public Task<List<string>> GetInlinedSchemeCodesAsync(string tenantId)
        {
            return SelectSchemeCodesAsync(tenantId, SchemeFilter.Eq(s => s.CanBeInlined, true));
        }

        public Task<List<string>> GetRelatedByInliningSchemeCodesAsync(string schemeCode, string tenantId)
        {
            return SelectSchemeCodesAsync(tenantId, SchemeFilter.AnyEq(s => s.InlinedSchemes, schemeCode));
        }

        /// <summary>
        /// The codes of the tenant's designer schemes that meet the condition, in code order.
        /// </summary>
        private async Task<List<string>> SelectSchemeCodesAsync(string tenantId, FilterDefinition<WorkflowSchemeDocument> condition)
        {
            return await Schemes.Find(SchemeFilter.Eq(s => s.TenantId, tenantId) & condition)
                .SortBy(s => s.Code)
                .Project(s => s.Code)
                .ToListAsync().ConfigureAwait(false);
        }

        #endregion

        #region Tags

        public Task AddSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var added = (tags ?? throw new ArgumentNullException(nameof(tags))).ToList();
            return UpdateSchemeTagsAsync(schemeCode, tenantId, current => current.Concat(added).ToList());
        }

        public Task RemoveSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var removed = TagHelper.PrepareTagsList((tags ?? throw new ArgumentNullException(nameof(tags))).ToList());
            return UpdateSchemeTagsAsync(schemeCode, tenantId, current => current.Where(t => !removed.Contains(t)).ToList());
        }

        public Task SetSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var replacing = (tags ?? throw new ArgumentNullException(nameof(tags))).ToList();
            return UpdateSchemeTagsAsync(schemeCode, tenantId, _ => replacing);
        }

        public Task SetSchemeTagsAsync(string schemeCode, IEnumerable<string> tags)
        {
            return SetSchemeTagsAsync(schemeCode, null, tags);
        }

        public async Task<List<string>> SearchSchemesByTagsAsync(string tenantId, IEnumerable<string> tags)
        {
            // An empty tag list is rejected because it could never match any scheme.
            if (tags == null || !tags.Any())
            {
                throw new ArgumentException("tags should be not null and not empty", nameof(tags));
            }

            // Stored tags are trimmed, so the searched ones are too.
            var searched = TagHelper.PrepareTagsList(tags.ToList());
            if (!searched.Any())
            {
                return new List<string>();
            }

            return await SelectSchemeCodesAsync(tenantId, SchemeFilter.AnyIn(s => s.Tags, searched)).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the new tags into the tag list and into the scheme text. The write applies only
        /// while the document still has the scheme text that was read (the tags are written into
        /// it, so a tag change made meanwhile changed it); otherwise the scheme is read again, so
        /// concurrent tag changes of one scheme apply one after another.
        /// Both get the prepared list (trimmed, without blanks and duplicates, ordered).
        /// </summary>
        private async Task UpdateSchemeTagsAsync(string schemeCode, string tenantId, Func<List<string>, List<string>> getNewTags)
        {
            var builder = Runtime?.Builder ?? throw new ImpossibleToUpdateSchemeTagsException(schemeCode, "the provider is not bound to a runtime");
            var filter = SchemeFilter.Eq(s => s.Code, schemeCode) & SchemeFilter.Eq(s => s.TenantId, tenantId);

            while (true)
            {
                var stored = await Schemes.Find(filter).FirstOrDefaultAsync().ConfigureAwait(false)
                             ?? throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowScheme);

                var newTags = TagHelper.PrepareTagsList(getNewTags(stored.Tags ?? new List<string>()));
                var newScheme = builder.ReplaceTagsInScheme(stored.Scheme, newTags);

                var result = await Schemes.UpdateOneAsync(filter & SchemeFilter.Eq(s => s.Scheme, stored.Scheme),
                    Builders<WorkflowSchemeDocument>.Update.Set(s => s.Tags, newTags).Set(s => s.Scheme, newScheme)).ConfigureAwait(false);

                if (result.MatchedCount > 0)
                    return;
            }
        }

        #endregion
    }
}
