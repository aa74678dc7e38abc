/*
 * Stores form definitions as versioned documents in the Forms collection, looked up by name and
 * tenant. GetFormAsync returns the highest stored version when no version is asked for, so an
 * inserted version becomes the active one at once. CreateNewFormVersionAsync numbers a new version
 * after the highest stored one and turns a duplicate-key insert into InvalidOperationException;
 * CreateNewFormIfNotExistsAsync relies on that exception to settle a race. UpdateFormAsync is an
 * optimistic compare-and-set on Lock, which starts at 0 for every new version, and ToForm maps
 * each stored document back to WorkflowForm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Persistence;
using Form = RenvoVio.Workflow.Core.Persistence.WorkflowForm;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Versioned forms, unique by name, version and tenant. The active version of a form is its
    /// latest stored version; Lock counts the updates of a version so that a stale editor is refused.
    /// </summary>
    public partial class MongoDBProvider : IFormDataProvider
    {
        private static FilterDefinitionBuilder<WorkflowFormEntity> FormFilter => Builders<WorkflowFormEntity>.Filter;

        private static FilterDefinition<WorkflowFormEntity> FormNameFilter(string name, string tenantId)
        {
            // A null tenantId is compared with Eq like any other value, so it matches the forms
            // stored without a tenant rather than every tenant.
            return FormFilter.Eq(f => f.Name, name) & FormFilter.Eq(f => f.TenantId, tenantId);
        }

        public async Task<Form> GetFormAsync(string name, int? version = null, string tenantId = null)
        {
            var filter = FormNameFilter(name, tenantId);
            if (version.HasValue)
            {
                // With a version this matches a single version; without one, the descending sort
                // below makes FirstOrDefault pick the latest, e.g. versions 1, 2 and 3 give 3.
                filter &= FormFilter.Eq(f => f.Version, version.Value);
            }

            var form = await Forms.Find(filter).SortByDescending(f => f.Version).FirstOrDefaultAsync().ConfigureAwait(false);
            return form == null ? null : ToForm(form);
        }

        public async Task<List<string>> GetFormNamesAsync(string tenantId = null)
        {
            // Distinct returns names in no stated order, so they are sorted here by ordinal
            // comparison, which puts "B" before "a".
            var names = await Forms.Distinct(f => f.Name, FormFilter.Eq(f => f.TenantId, tenantId)).ToListAsync().ConfigureAwait(false);
            return names.OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        public async Task<List<int>> GetFormVersionsAsync(string name, string tenantId = null)
        {
            // Versions come back ascending; an unknown name gives an empty list.
            return await Forms.Find(FormNameFilter(name, tenantId)).SortBy(f => f.Version).Project(f => f.Version).ToListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// A version that already exists is refused with InvalidOperationException; so is the new
        /// latest version when another caller stored it first.
        /// </summary>
        public async Task<Form> CreateNewFormVersionAsync(string name, string defaultDefinition, int? version = null, string tenantId = null)
        {
            // One timestamp for both dates, so a fresh version has equal CreationDate and
            // UpdatedDate.
            var now = RuntimeNow;

            // An explicit version needs no lookup; otherwise FirstOrDefault yields 0 when nothing
            // is stored, so the first version is 1, and stored versions 1 and 2 give 3.
            var latest = version.HasValue
                ? 0
                : await Forms.Find(FormNameFilter(name, tenantId)).SortByDescending(f => f.Version).Project(f => f.Version).FirstOrDefaultAsync().ConfigureAwait(false);

            var form = new WorkflowFormEntity
            {
                Id = Guid.NewGuid(),
                Name = name,
                Version = version ?? latest + 1,
                CreationDate = now,
                UpdatedDate = now,
                Definition = defaultDefinition ?? string.Empty,
                Lock = 0,
                TenantId = tenantId
            };

            // Two callers that compute the same next number both reach the insert; the one that
            // comes second gets the duplicate-key error, rethrown as InvalidOperationException.
            try
            {
                await Forms.InsertOneAsync(form).ConfigureAwait(false);
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                throw new InvalidOperationException($"The version {form.Version} of the form '{name}' already exists.", e);
            }

            return ToForm(form);
        }

        public async Task<Form> CreateNewFormIfNotExistsAsync(string name, string defaultDefinition, string tenantId = null)
        {
            var form = await GetFormAsync(name, null, tenantId).ConfigureAwait(false);
            if (form != null)
            {
                return form;
            }

            try
            {
                // Version 1 is passed explicitly, so a caller that lost the race gets a duplicate
                // key and falls back to reading the stored form.
                return await CreateNewFormVersionAsync(name, defaultDefinition, 1, tenantId).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // Created meanwhile by another caller.
                return await GetFormAsync(name, null, tenantId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes the definition if the version still has the lock value and returns the new lock
        /// value; throws InvalidOperationException when the version is missing or was changed.
        /// </summary>
        public async Task<int> UpdateFormAsync(string name, int version, int lockValue, string definition, string tenantId = null)
        {
            // Matching Lock in the same filter makes the check and the write one atomic step;
            // ReturnDocument.After returns the incremented value, so lock 0 becomes 1, and a
            // second editor still sending 0 matches nothing.
            var updated = await Forms.FindOneAndUpdateAsync(
                FormNameFilter(name, tenantId) & FormFilter.Eq(f => f.Version, version) & FormFilter.Eq(f => f.Lock, lockValue),
                Builders<WorkflowFormEntity>.Update
                    .Set(f => f.Definition, definition ?? string.Empty)
                    .Set(f => f.UpdatedDate, RuntimeNow)
                    .Inc(f => f.Lock, 1),
                new FindOneAndUpdateOptions<WorkflowFormEntity> { ReturnDocument = ReturnDocument.After }).ConfigureAwait(false);

            // A null result cannot tell a missing version from a stale lock, so both get the same
            // exception.
            if (updated == null)
            {
                throw new InvalidOperationException($"The version {version} of the form '{name}' does not exist or was changed by someone else.");
            }

            return updated.Lock;
        }

        public async Task DeleteFormVersionAsync(string name, int version, string tenantId = null)
        {
            // Deleting nothing raises no error; deleting the latest version makes the previous one
            // the version GetFormAsync returns.
            await Forms.DeleteManyAsync(FormNameFilter(name, tenantId) & FormFilter.Eq(f => f.Version, version)).ConfigureAwait(false);
        }

        public async Task DeleteFormAsync(string name, string tenantId = null)
        {
            // Removes every version of the form for that tenant.
            await Forms.DeleteManyAsync(FormNameFilter(name, tenantId)).ConfigureAwait(false);
        }

        private Form ToForm(WorkflowFormEntity form)
        {
            return new Form
            {
                Id = form.Id,
                Name = form.Name,
                Version = form.Version,
                CreationDate = FromStore(form.CreationDate),
                UpdatedDate = FromStore(form.UpdatedDate),
                Definition = form.Definition,
                Lock = form.Lock,
                TenantId = form.TenantId
            };
        }
    }
}
