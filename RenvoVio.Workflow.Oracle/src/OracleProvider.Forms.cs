/*
 * Stores versioned form definitions in an Oracle table, one row per name, version and tenant.
 * Reads go through SelectFormsAsync, which maps rows by column position. Creating a version
 * happens inside a transaction that first takes a per-name lock, then reads the highest version,
 * then inserts with a NOT EXISTS guard. Updates use optimistic concurrency: LOCKFLAG is compared
 * and incremented in one statement. All lookups, updates and deletes filter on the tenant through
 * FormTenantCondition, and each method opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Persistence;
using Form = RenvoVio.Workflow.Core.Persistence.WorkflowForm;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Versioned forms. The active version of a form is its latest stored version; Lock counts
    /// the updates of a version so that a stale editor is refused.
    /// </summary>
    public partial class OracleProvider : IFormDataProvider
    {
        private const string FormTable = "WorkflowForm";

        /// <summary>
        /// SelectFormsAsync reads these columns by ordinal 0 to 7, and the INSERT in
        /// CreateNewFormVersionAsync supplies its values in this order, so reordering this list
        /// breaks both.
        /// </summary>
        private const string FormColumns = "Id, Name, Version, CreationDate, UpdatedDate, Definition, LOCKFLAG, TenantId";

        /// <summary>
        /// This condition names the :tenantId parameter, so every statement that includes it must
        /// bind a parameter called tenantId.
        /// </summary>
        private static readonly string FormTenantCondition = NullSafeEquals("TenantId", "tenantId");

        public async Task<Form> GetFormAsync(string name, int? version = null, string tenantId = null)
        {
            // A parameter bound by name must occur in the text, so :version is bound only when used.
            var parameters = new List<OracleParameter> { Parameter("name", name), Parameter("tenantId", tenantId) };
            if (version.HasValue)
                parameters.Add(Parameter("version", version.Value));
            // Sorting by descending version and fetching one row gives the latest version when no
            // version is passed; for example, with versions 1, 2 and 3 stored, version 3 is
            // returned.
            var forms = await SelectFormsAsync(
                $"WHERE Name = :name AND {FormTenantCondition}" + (version.HasValue ? " AND Version = :version" : string.Empty) +
                " ORDER BY Version DESC OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY",
                parameters.ToArray()).ConfigureAwait(false);

            // Returns null when no row matches the name, tenant and any requested version.
            return forms.Count > 0 ? forms[0] : null;
        }

        public async Task<List<string>> GetFormNamesAsync(string tenantId = null)
        {
            var names = new List<string>();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // DISTINCT is needed because each version is its own row; a form with three versions
            // still yields its name once.
            await using var command = CreateCommand(connection,
                $"SELECT DISTINCT Name FROM {ObjectNameOf(FormTable)} WHERE {FormTenantCondition} ORDER BY Name",
                Parameter("tenantId", tenantId));
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                names.Add(reader.GetString(0));
            }

            return names;
        }

        public async Task<List<int>> GetFormVersionsAsync(string name, string tenantId = null)
        {
            var versions = new List<int>();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // Versions come back in ascending order, and the list is empty when the form does not
            // exist for the tenant.
            await using var command = CreateCommand(connection,
                $"SELECT Version FROM {ObjectNameOf(FormTable)} WHERE Name = :name AND {FormTenantCondition} ORDER BY Version",
                Parameter("name", name), Parameter("tenantId", tenantId));
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                versions.Add(reader.GetInt32(0));
            }

            return versions;
        }

        /// <summary>
        /// A version that already exists is refused with InvalidOperationException.
        /// </summary>
        public async Task<Form> CreateNewFormVersionAsync(string name, string defaultDefinition, int? version = null, string tenantId = null)
        {
            // One timestamp is used for both CreationDate and UpdatedDate, so a new version starts
            // with the two dates equal.
            var now = RuntimeNow;
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The lock, the MAX read and the insert share this transaction, so a concurrent
            // creator for the same name waits until it ends.
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            // The form's versions are serialised by a transaction-owned user lock (DBMS_LOCK) on its name.
            await AcquireTransactionLockAsync(connection, transaction, $"{SchemaName}.{FormTable}.{tenantId}.{name}").ConfigureAwait(false);

            int latest;
            await using (var command = CreateCommand(connection,
                             $"SELECT COALESCE(MAX(Version), 0) FROM {ObjectNameOf(FormTable)} WHERE Name = :name AND {FormTenantCondition}",
                             Parameter("name", name), Parameter("tenantId", tenantId)))
            {
                // The read must be in the transaction that holds the lock, or the highest version
                // it sees would not be protected by that lock.
                command.Transaction = transaction;
                // COALESCE turns "no versions yet" into 0, so the first automatic version is 1.
                // Convert.ToInt32 accepts whatever numeric type the scalar comes back as.
                latest = Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
            }

            // An explicit version is kept as given, even below the latest; otherwise the next
            // number is used, for example 4 after 1 to 3. Lock starts at 0, and a null definition
            // is stored as empty.
            var form = new Form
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

            // Selecting from DUAL under NOT EXISTS inserts zero rows instead of raising an error
            // when the version already exists for this name and tenant.
            await using (var command = CreateCommand(connection,
                             $"INSERT INTO {ObjectNameOf(FormTable)} ({FormColumns}) SELECT :id, :name, :version, :creationDate, :updatedDate, :definition, :lock, :tenantId FROM DUAL " +
                             $"WHERE NOT EXISTS (SELECT 1 FROM {ObjectNameOf(FormTable)} WHERE Name = :name AND Version = :version AND {FormTenantCondition})",
                             Parameter("id", form.Id), Parameter("name", form.Name), Parameter("version", form.Version),
                             Parameter("creationDate", form.CreationDate), Parameter("updatedDate", form.UpdatedDate),
                             Parameter("definition", form.Definition), Parameter("lock", form.Lock), Parameter("tenantId", tenantId)))
            {
                command.Transaction = transaction;
                // A zero row count means the version already existed. The exception leaves before
                // the commit, so the transaction ends uncommitted and nothing is written.
                if (await command.ExecuteNonQueryAsync().ConfigureAwait(false) == 0)
                {
                    throw new InvalidOperationException($"The version {form.Version} of the form '{name}' already exists.");
                }
            }

            // Committing makes the new row visible and ends the transaction that owns the lock,
            // letting waiting creators continue.
            await transaction.CommitAsync().ConfigureAwait(false);
            return form;
        }

        public async Task<Form> CreateNewFormIfNotExistsAsync(string name, string defaultDefinition, string tenantId = null)
        {
            // Reading first lets an existing form return without taking the lock. The form
            // returned is its latest version, which need not be version 1.
            var form = await GetFormAsync(name, null, tenantId).ConfigureAwait(false);
            if (form != null)
            {
                return form;
            }

            try
            {
                // Asking for version 1 explicitly means a form created by someone else in the
                // meantime makes the guarded insert fail with InvalidOperationException, which the
                // catch below handles.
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
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // Comparing and incrementing in one statement makes the check atomic. An editor who
            // read Lock 4 writes and gets 5 back; a second editor still holding 4 then matches no
            // row.
            await using var command = CreateCommand(connection,
                $"UPDATE {ObjectNameOf(FormTable)} SET Definition = :definition, UpdatedDate = :now, LOCKFLAG = LOCKFLAG + 1 " +
                $"WHERE Name = :name AND Version = :version AND LOCKFLAG = :lock AND {FormTenantCondition} RETURNING LOCKFLAG INTO :newLock",
                Parameter("definition", definition ?? string.Empty), Parameter("now", RuntimeNow), Parameter("name", name),
                Parameter("version", version), Parameter("lock", lockValue), Parameter("tenantId", tenantId),
                new OracleParameter("newLock", OracleDbType.Int32, ParameterDirection.Output));

            // RETURNING fills :newLock only when a row was updated.
            var updated = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            // The output value is converted through its string form, because the provider may
            // return it as an Oracle-specific numeric type.
            var newLock = updated > 0 ? command.Parameters["newLock"].Value?.ToString() : null;
            if (newLock == null)
            {
                throw new InvalidOperationException($"The version {version} of the form '{name}' does not exist or was changed by someone else.");
            }

            return Convert.ToInt32(newLock);
        }

        public async Task DeleteFormVersionAsync(string name, int version, string tenantId = null)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Deleting a missing version is not an error. If the latest version is deleted,
            // GetFormAsync returns the next highest one from then on.
            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(FormTable)} WHERE Name = :name AND Version = :version AND {FormTenantCondition}",
                Parameter("name", name), Parameter("version", version), Parameter("tenantId", tenantId)).ConfigureAwait(false);
        }

        public async Task DeleteFormAsync(string name, string tenantId = null)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // This removes every version of the form for the tenant, so GetFormNamesAsync stops
            // listing the name.
            await ExecuteNonQueryAsync(connection,
                $"DELETE FROM {ObjectNameOf(FormTable)} WHERE Name = :name AND {FormTenantCondition}",
                Parameter("name", name), Parameter("tenantId", tenantId)).ConfigureAwait(false);
        }

        /// <summary>
        /// The clause is appended after the FROM clause, and the caller must bind every parameter
        /// the clause names.
        /// </summary>
        private async Task<List<Form>> SelectFormsAsync(string clause, params OracleParameter[] parameters)
        {
            var forms = new List<Form>();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, $"SELECT {FormColumns} FROM {ObjectNameOf(FormTable)} {clause}", parameters);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The ordinals here follow the column order of FormColumns.
                forms.Add(new Form
                {
                    Id = ReadGuid(reader, 0),
                    Name = reader.GetString(1),
                    Version = reader.GetInt32(2),
                    CreationDate = reader.GetDateTime(3),
                    UpdatedDate = reader.GetDateTime(4),
                    // Oracle stores an empty definition as NULL.
                    Definition = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    Lock = reader.GetInt32(6),
                    TenantId = reader.IsDBNull(7) ? null : reader.GetString(7)
                });
            }

            return forms;
        }
    }
}
