/*
 * Stores and reads workflow schemes in Oracle: designer schemes in WorkflowScheme, one row per
 * code, and process scheme versions in WorkflowProcessScheme, one row per id. Process scheme
 * lookups share one identity condition (code, root id, defining parameters, tenant) and one
 * reader, ReadProcessScheme, which all callers use to build a SchemeDefinition. Designer scheme
 * tags live both in a Tags column and inside the scheme text, and UpdateSchemeTagsAsync keeps the
 * two in step under a row lock. Tag and inlining searches expand the JSON list columns with
 * JSON_TABLE, and every code listing is filtered by tenant through SelectSchemeCodesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Designer schemes (WorkflowScheme, keyed by code), the process schemes processes run on
    /// (WorkflowProcessScheme, keyed by id), their tags and inlining, and the generator that reads
    /// the designer scheme of a code. Tenant ids are matched exactly: null matches the rows that
    /// are not tenant specific.
    /// </summary>
    public partial class OracleProvider
    {
        /// <summary>
        /// Shared by the SELECT in SelectProcessSchemeAsync and the INSERT and MERGE column lists,
        /// whose VALUES lists follow this order. ReadProcessScheme reads by column name, so the
        /// order matters only for those VALUES lists.
        /// </summary>
        private const string ProcessSchemeColumns =
            "Id, SchemeCode, Scheme, IsObsolete, RootSchemeCode, RootSchemeId, AllowedActivities, StartingTransition, TenantId";

        /// <summary>
        /// The process schemes carry no defining parameters of their own yet, so every version is
        /// stored with those of an empty set.
        /// </summary>
        private static readonly string EmptyDefiningParameters = DefiningParametersSerializer.Serialize(null);

        #region Process schemes

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeByProcessIdAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The LEFT JOIN still returns the process row when its scheme row is gone, so a
            // missing process and a missing scheme can be told apart below.
            await using var command = CreateCommand(connection,
                $"SELECT p.SchemeId, s.Id AS StoredSchemeId, s.SchemeCode, s.Scheme, s.IsObsolete, s.RootSchemeCode, s.RootSchemeId, " +
                $"s.AllowedActivities, s.StartingTransition, s.TenantId " +
                $"FROM {WorkflowProcessInstance.ObjectName} p LEFT JOIN {WorkflowProcessScheme.ObjectName} s ON s.Id = p.SchemeId " +
                $"WHERE p.Id = :processId",
                UuidParameter("processId", processId));
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            // No row means the process id itself is unknown.
            if (!await reader.ReadAsync().ConfigureAwait(false))
            {
                throw new ProcessNotFoundException();
            }

            // Oracle reports unquoted aliases in upper case, hence the upper-case names here and
            // in ReadProcessScheme.
            if (reader.IsDBNull(reader.GetOrdinal("STOREDSCHEMEID")))
            {
                // A NULL SchemeId means the process points at no scheme, so the error names the
                // process; otherwise it names the scheme id that has no row.
                var schemeId = reader.IsDBNull(reader.GetOrdinal("SCHEMEID")) ? null : ReadGuid(reader, reader.GetOrdinal("SCHEMEID")).ToString("D");
                throw schemeId == null
                    ? SchemeNotFoundException.Create(processId.ToString("D"), SchemeLocation.WorkflowProcessInstance)
                    : SchemeNotFoundException.Create(schemeId, SchemeLocation.WorkflowProcessScheme);
            }

            // The joined row has both SchemeId and StoredSchemeId, so the reader is told which one
            // to use as the scheme's id. The other columns carry the names ReadProcessScheme
            // expects.
            return ReadProcessScheme(reader, "StoredSchemeId");
        }

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeBySchemeIdAsync(Guid schemeId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // A null transaction runs the query on its own, outside any transaction.
            var scheme = await SelectProcessSchemeAsync(connection, null, "Id = :id", UuidParameter("id", schemeId)).ConfigureAwait(false);
            return scheme ?? throw SchemeNotFoundException.Create(schemeId.ToString("D"), SchemeLocation.WorkflowProcessScheme);
        }

        public async Task<SchemeDefinition<XElement>> GetProcessSchemeWithParametersAsync(string schemeCode, Guid? rootSchemeId, bool ignoreObsolete, string tenantId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // Without the obsolete filter, an obsolete version can still be returned, but only
            // when no current version matches, because SelectProcessSchemeAsync orders current
            // versions first.
            var scheme = await SelectProcessSchemeAsync(connection, null,
                ProcessSchemeIdentityCondition + (ignoreObsolete ? " AND IsObsolete = '0'" : string.Empty),
                ProcessSchemeIdentityParameters(schemeCode, rootSchemeId, tenantId)).ConfigureAwait(false);
            return scheme ?? throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowProcessScheme);
        }

        public async Task<SchemeDefinition<XElement>> SaveSchemeAsync(SchemeDefinition<XElement> scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException(nameof(scheme));

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // BeginTransactionAsync returns a DbTransaction; the Oracle type is needed to assign
            // it to OracleCommand.Transaction.
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            // Saves of the same code wait for each other, so two runtimes that miss the scheme at
            // once store one version and both get it.
            await AcquireTransactionLockAsync(connection, transaction, $"{WorkflowProcessScheme.ObjectName}.{scheme.SchemeCode}").ConfigureAwait(false);

            // An obsolete version is never returned: it is the one a new version replaces.
            var stored = await SelectProcessSchemeAsync(connection, transaction,
                ProcessSchemeIdentityCondition + " AND IsObsolete = '0'",
                ProcessSchemeIdentityParameters(scheme.SchemeCode, scheme.RootSchemeId, scheme.TenantId)).ConfigureAwait(false);

            // A current version already exists, so the caller's scheme is not stored and the
            // stored one, with its own Id, is returned instead.
            if (stored == null)
            {
                await using var insert = CreateCommand(connection,
                    $"INSERT INTO {WorkflowProcessScheme.ObjectName} ({ProcessSchemeColumns}, DefiningParameters, DefiningParametersHash) " +
                    "VALUES (:id, :schemeCode, :scheme, :isObsolete, :rootSchemeCode, :rootSchemeId, :allowedActivities, :startingTransition, :tenantId, :definingParameters, :definingParametersHash)",
                    ProcessSchemeRowParameters(scheme));
                // CreateCommand does not attach the transaction, so the insert must join it here
                // to run under the lock and be committed with it.
                insert.Transaction = transaction;
                await insert.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The commit also releases the DBMS_LOCK lock, which was requested to be released on
            // commit.
            await transaction.CommitAsync().ConfigureAwait(false);
            // The caller gets the stored version when there was one, so concurrent savers of one
            // code end up with the same Id.
            return stored ?? scheme;
        }

        /// <summary>
        /// Matched by Id alone, with no lock and no current-version check. An existing row has
        /// every column overwritten, including IsObsolete, and its defining parameters are reset to
        /// the empty set.
        /// </summary>
        public async Task UpsertSchemeAsync(SchemeDefinition<XElement> scheme)
        {
            if (scheme == null)
                throw new ArgumentNullException(nameof(scheme));

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"MERGE INTO {WorkflowProcessScheme.ObjectName} t USING (SELECT :id AS Id FROM DUAL) s ON (t.Id = s.Id) " +
                "WHEN MATCHED THEN UPDATE SET SchemeCode = :schemeCode, Scheme = :scheme, IsObsolete = :isObsolete, " +
                "RootSchemeCode = :rootSchemeCode, RootSchemeId = :rootSchemeId, AllowedActivities = :allowedActivities, " +
                "StartingTransition = :startingTransition, TenantId = :tenantId, " +
                "DefiningParameters = :definingParameters, DefiningParametersHash = :definingParametersHash " +
                $"WHEN NOT MATCHED THEN INSERT ({ProcessSchemeColumns}, DefiningParameters, DefiningParametersHash) " +
                "VALUES (:id, :schemeCode, :scheme, :isObsolete, :rootSchemeCode, :rootSchemeId, :allowedActivities, :startingTransition, :tenantId, :definingParameters, :definingParametersHash)",
                ProcessSchemeRowParameters(scheme));
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The update reaches the versions stored under the code and every version whose root
            // is that code, for the one tenant. SaveSchemeAsync skips obsolete rows, so the next
            // save of such a scheme inserts a new version.
            await using var command = CreateCommand(connection,
                $"UPDATE {WorkflowProcessScheme.ObjectName} SET IsObsolete = '1' " +
                $"WHERE (SchemeCode = :schemeCode OR RootSchemeCode = :schemeCode) AND {NullSafeEquals("TenantId", "tenantId")}",
                VarcharParameter("schemeCode", schemeCode),
                VarcharParameter("tenantId", tenantId));
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        #endregion

        #region Designer schemes

        public async Task<XElement> GetSchemeAsync(string code, string tenantId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT Scheme FROM {WorkflowScheme.ObjectName} WHERE Code = :code AND {NullSafeEquals("TenantId", "tenantId")}",
                VarcharParameter("code", code),
                VarcharParameter("tenantId", tenantId));
            // A missing row gives null and a NULL column gives DBNull; the as string cast turns
            // both into null.
            var scheme = await command.ExecuteScalarAsync().ConfigureAwait(false) as string;

            if (string.IsNullOrEmpty(scheme))
            {
                throw SchemeNotFoundException.Create(code, SchemeLocation.WorkflowScheme);
            }

            // Malformed XML in the column makes Parse throw rather than return.
            return XElement.Parse(scheme);
        }

        /// <summary>
        /// The scheme of a code is the designer scheme stored under it; throws SchemeNotFoundException when there is none.
        /// </summary>
        public Task<XElement> GenerateAsync(string schemeCode, string tenantId = null)
        {
            return GetSchemeAsync(schemeCode, tenantId);
        }

        public async Task SaveSchemeAsync(string schemeCode, bool canBeInlined, List<string> inlinedSchemes, string scheme, List<string> tags, string tenantId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The row is matched by Code alone. An existing row keeps its code, and its TenantId
            // is overwritten with the one given.
            await using var command = CreateCommand(connection,
                $"MERGE INTO {WorkflowScheme.ObjectName} t USING (SELECT :code AS Code FROM DUAL) s ON (t.Code = s.Code) " +
                "WHEN MATCHED THEN UPDATE SET Scheme = :scheme, CanBeInlined = :canBeInlined, " +
                "InlinedSchemes = :inlinedSchemes, Tags = :tags, TenantId = :tenantId " +
                "WHEN NOT MATCHED THEN INSERT (Code, Scheme, CanBeInlined, InlinedSchemes, Tags, TenantId) " +
                "VALUES (:code, :scheme, :canBeInlined, :inlinedSchemes, :tags, :tenantId)",
                VarcharParameter("code", schemeCode),
                TextParameter("scheme", scheme),
                BooleanParameter("canBeInlined", canBeInlined),
                TextParameter("inlinedSchemes", JsonConvert.SerializeObject(inlinedSchemes ?? new List<string>())),
                TextParameter("tags", TagHelper.ToTagStringForDatabase(tags ?? new List<string>())),
                VarcharParameter("tenantId", tenantId));
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task<List<SchemeItem>> GetSchemesAsync()
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT Code, Scheme, CanBeInlined, InlinedSchemes, Tags FROM {WorkflowScheme.ObjectName} ORDER BY Code");
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            var schemes = new List<SchemeItem>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Rows of every tenant are returned. A NULL or empty InlinedSchemes column becomes
                // an empty list.
                schemes.Add(new SchemeItem
                {
                    Code = reader.GetString(0),
                    Scheme = reader.GetString(1),
                    CanBeInlined = ReadBoolean(reader, 2),
                    InlinedSchemes = FromJsonList(reader.IsDBNull(3) ? null : reader.GetString(3)) ?? new List<string>(),
                    Tags = TagHelper.FromTagStringForDatabase(reader.IsDBNull(4) ? null : reader.GetString(4))
                });
            }

            return schemes;
        }

        public Task<List<string>> GetSchemeCodesAsync(string tenantId)
        {
            // The always-true condition leaves only the tenant filter that SelectSchemeCodesAsync
            // adds.
            return SelectSchemeCodesAsync("1 = 1", VarcharParameter("tenantId", tenantId));
        }

        public Task<List<string>> GetInlinedSchemeCodesAsync(string tenantId)
        {
            // CanBeInlined is written through BooleanParameter as CHAR '1' or '0', so the flag is
            // compared as text.
            return SelectSchemeCodesAsync("CanBeInlined = '1'", VarcharParameter("tenantId", tenantId));
        }

        public Task<List<string>> GetRelatedByInliningSchemeCodesAsync(string schemeCode, string tenantId)
        {
            // Selects the codes whose InlinedSchemes JSON array holds the code as one of its
            // items. For example, ["a","b"] matches "b" but not "ab".
            return SelectSchemeCodesAsync($"EXISTS (SELECT 1 FROM {JsonListItems("InlinedSchemes")} WHERE j.item = :schemeCode)",
                VarcharParameter("tenantId", tenantId),
                VarcharParameter("schemeCode", schemeCode));
        }

        #endregion

        #region Tags

        public Task AddSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            // The method is not async, so a null list throws at the call instead of inside the
            // returned task. ToList reads a lazy sequence once, before the update runs.
            var added = (tags ?? throw new ArgumentNullException(nameof(tags))).ToList();
            // Appending can repeat a tag that is already stored; UpdateSchemeTagsAsync prepares
            // the result, which removes the repeat.
            return UpdateSchemeTagsAsync(schemeCode, tenantId, current => current.Concat(added).ToList());
        }

        public Task RemoveSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            // The removed tags are prepared the same way the stored ones were, so " a " removes a
            // stored "a".
            var removed = TagHelper.PrepareTagsList((tags ?? throw new ArgumentNullException(nameof(tags))).ToList());
            return UpdateSchemeTagsAsync(schemeCode, tenantId, current => current.Where(t => !removed.Contains(t)).ToList());
        }

        public Task SetSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var replacing = (tags ?? throw new ArgumentNullException(nameof(tags))).ToList();
            // The stored tags are ignored and the given list, once prepared, replaces them.
            return UpdateSchemeTagsAsync(schemeCode, tenantId, _ => replacing);
        }

        public Task SetSchemeTagsAsync(string schemeCode, IEnumerable<string> tags)
        {
            // A null tenant targets the scheme rows that belong to no tenant.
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
            // Preparation can leave nothing, for example when every tag is blank; the result is
            // then empty and no query is run.
            if (!searched.Any())
            {
                return new List<string>();
            }

            // The tenant parameter comes first because SelectSchemeCodesAsync's own condition
            // binds :tenantId; InList then appends :tag0, :tag1 and so on.
            var parameters = new List<OracleParameter> { VarcharParameter("tenantId", tenantId) };
            // For [" a", "b", "a"], preparation gives ["a", "b"] and the condition becomes j.item
            // IN (:tag0, :tag1), which matches a scheme holding either tag.
            return await SelectSchemeCodesAsync($"EXISTS (SELECT 1 FROM {JsonListItems("Tags")} WHERE j.item IN ({InList("tag", searched, parameters)}))",
                parameters.ToArray()).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the new tags into the tag list and into the scheme text under a row lock, so
        /// concurrent tag changes of one scheme apply one after another. Both get the prepared
        /// list (trimmed, without blanks and duplicates, ordered).
        /// </summary>
        private async Task UpdateSchemeTagsAsync(string schemeCode, string tenantId, Func<List<string>, List<string>> getNewTags)
        {
            // The builder is checked before any connection is opened, so an unbound provider
            // changes nothing.
            var builder = Runtime?.Builder ?? throw new ImpossibleToUpdateSchemeTagsException(schemeCode, "the provider is not bound to a runtime");

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            string scheme;
            string storedTags;
            // FOR UPDATE holds the row until the commit, so a second tag change of the same scheme
            // waits here and then reads the tags the first one wrote.
            await using (var select = CreateCommand(connection,
                             $"SELECT Scheme, Tags FROM {WorkflowScheme.ObjectName} WHERE Code = :code AND {NullSafeEquals("TenantId", "tenantId")} FOR UPDATE",
                             VarcharParameter("code", schemeCode),
                             VarcharParameter("tenantId", tenantId)))
            {
                // The lock only lasts if the SELECT runs inside the transaction; outside it, the
                // lock would end with the statement.
                select.Transaction = transaction;
                await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
                if (!await reader.ReadAsync().ConfigureAwait(false))
                {
                    throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowScheme);
                }

                // The scheme text is read as non-null; GetString would fail on a NULL column.
                scheme = reader.GetString(0);
                storedTags = reader.IsDBNull(1) ? null : reader.GetString(1);
            }

            // The delegate receives the stored tags as a list and returns the raw new list.
            // Preparation is applied afterwards, so every caller gets trimmed, de-duplicated and
            // ordered tags.
            var newTags = TagHelper.PrepareTagsList(getNewTags(TagHelper.FromTagStringForDatabase(storedTags)));
            // The same prepared list goes into the scheme text, so the column and the text always
            // agree.
            var newScheme = builder.ReplaceTagsInScheme(scheme, newTags);

            // The reader block above is already disposed, so the update runs on the same
            // connection after the reader is closed.
            await using (var update = CreateCommand(connection,
                             $"UPDATE {WorkflowScheme.ObjectName} SET Tags = :tags, Scheme = :scheme WHERE Code = :code",
                             TextParameter("tags", TagHelper.ToTagStringForDatabase(newTags)),
                             TextParameter("scheme", newScheme),
                             VarcharParameter("code", schemeCode)))
            {
                update.Transaction = transaction;
                await update.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The commit stores both columns together and releases the row lock.
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        #endregion

        #region Reading and parameters

        /// <summary>
        /// Matches the versions of one scheme: its code, its root (null for a top-level scheme),
        /// its defining parameters and its tenant.
        /// </summary>
        private static readonly string ProcessSchemeIdentityCondition =
            $"SchemeCode = :schemeCode AND {NullSafeEquals("RootSchemeId", "rootSchemeId")} AND DefiningParametersHash = :definingParametersHash " +
            $"AND DBMS_LOB.COMPARE(DefiningParameters, :definingParameters) = 0 AND {NullSafeEquals("TenantId", "tenantId")}";

        /// <summary>
        /// The defining parameters are always the empty set, matching what
        /// ProcessSchemeRowParameters stores, so lookups find rows written by this provider.
        /// </summary>
        private static OracleParameter[] ProcessSchemeIdentityParameters(string schemeCode, Guid? rootSchemeId, string tenantId)
        {
            return new[]
            {
                VarcharParameter("schemeCode", schemeCode),
                UuidParameter("rootSchemeId", rootSchemeId),
                VarcharParameter("definingParametersHash", HashOfDefiningParameters(EmptyDefiningParameters)),
                TextParameter("definingParameters", EmptyDefiningParameters),
                VarcharParameter("tenantId", tenantId)
            };
        }

        /// <summary>
        /// The parameter names serve both the INSERT and the MERGE. CreateCommand sets BindByName,
        /// so the array order does not matter.
        /// </summary>
        private static OracleParameter[] ProcessSchemeRowParameters(SchemeDefinition<XElement> scheme)
        {
            return new[]
            {
                UuidParameter("id", scheme.Id),
                VarcharParameter("schemeCode", scheme.SchemeCode),
                TextParameter("scheme", scheme.Scheme?.ToString()),
                BooleanParameter("isObsolete", scheme.IsObsolete),
                VarcharParameter("rootSchemeCode", scheme.RootSchemeCode),
                UuidParameter("rootSchemeId", scheme.RootSchemeId),
                TextParameter("allowedActivities", scheme.AllowedActivities == null ? null : JsonConvert.SerializeObject(scheme.AllowedActivities)),
                Parameter("startingTransition", scheme.StartingTransition),
                VarcharParameter("tenantId", scheme.TenantId),
                TextParameter("definingParameters", EmptyDefiningParameters),
                VarcharParameter("definingParametersHash", HashOfDefiningParameters(EmptyDefiningParameters))
            };
        }

        /// <summary>
        /// Base64 of the MD5 of the serialized defining parameters: 24 characters, an index key
        /// only (the parameters themselves are compared too).
        /// </summary>
        private static string HashOfDefiningParameters(string definingParameters)
        {
            // Hashing UTF-8 bytes gives the same key for the same text in every process. 16 MD5
            // bytes encode to 24 Base64 characters.
            return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(definingParameters)));
        }

        /// <summary>
        /// The first process scheme that matches the condition, a non-obsolete one before an obsolete one; null when none does.
        /// </summary>
        private async Task<SchemeDefinition<XElement>> SelectProcessSchemeAsync(OracleConnection connection, OracleTransaction transaction, string condition,
            params OracleParameter[] parameters)
        {
            // IsObsolete holds '0' or '1', so ascending order puts current versions first, and
            // FETCH FIRST keeps only the top row.
            await using var command = CreateCommand(connection,
                $"SELECT {ProcessSchemeColumns} FROM {WorkflowProcessScheme.ObjectName} WHERE {condition} ORDER BY IsObsolete FETCH FIRST 1 ROWS ONLY",
                parameters);
            // A null transaction detaches the command, so lookups outside SaveSchemeAsync run on
            // their own.
            command.Transaction = transaction;
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            // A row is read only when one is present; otherwise null is returned and each caller
            // decides whether that is an error.
            return await reader.ReadAsync().ConfigureAwait(false) ? ReadProcessScheme(reader, "Id") : null;
        }

        private static SchemeDefinition<XElement> ReadProcessScheme(OracleDataReader reader, string idColumn)
        {
            // Upper-cases names such as "SchemeCode" to match how Oracle reports unquoted columns,
            // and maps NULL to null.
            string GetString(string column)
            {
                var ordinal = reader.GetOrdinal(column.ToUpperInvariant());
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }

            var rootSchemeIdOrdinal = reader.GetOrdinal("ROOTSCHEMEID");
            // Scheme is parsed without a null check, so a row with no scheme text cannot be read.
            // A NULL AllowedActivities becomes a null list through FromJsonList.
            return new SchemeDefinition<XElement>(
                ReadGuid(reader, reader.GetOrdinal(idColumn.ToUpperInvariant())),
                reader.IsDBNull(rootSchemeIdOrdinal) ? null : ReadGuid(reader, rootSchemeIdOrdinal),
                GetString("SchemeCode"),
                GetString("RootSchemeCode"),
                XElement.Parse(GetString("Scheme")),
                ReadBoolean(reader, reader.GetOrdinal("ISOBSOLETE")),
                FromJsonList(GetString("AllowedActivities")),
                GetString("StartingTransition"),
                GetString("TenantId"));
        }

        /// <summary>
        /// The codes of the tenant's designer schemes that meet the condition, in code order; the
        /// parameters must include :tenantId.
        /// </summary>
        private async Task<List<string>> SelectSchemeCodesAsync(string condition, params OracleParameter[] parameters)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The tenant filter comes first and the caller's condition is appended with AND, so a
            // condition must be a single predicate that binds its own named parameters.
            await using var command = CreateCommand(connection,
                $"SELECT Code FROM {WorkflowScheme.ObjectName} WHERE {NullSafeEquals("TenantId", "tenantId")} AND {condition} ORDER BY Code",
                parameters);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            var codes = new List<string>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                codes.Add(reader.GetString(0));
            }

            return codes;
        }

        /// <summary>
        /// The items of a JSON list column as the rows of j.item (Oracle has no OPENJSON); a NULL
        /// column gives no rows.
        /// </summary>
        private static string JsonListItems(string column) =>
            $"JSON_TABLE({column}, '$[*]' COLUMNS (item NVARCHAR2(2000) PATH '$')) j";

        /// <summary>
        /// Returns null for NULL or empty text, and each caller supplies its own default. For
        /// example, "[\"a\",\"b\"]" gives ["a", "b"].
        /// </summary>
        private static List<string> FromJsonList(string value)
        {
            return string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<List<string>>(value);
        }

        /// <summary>
        /// Sized 1024, unlike the 2000 of Parameter(string, string); null becomes DBNull.
        /// </summary>
        private static OracleParameter VarcharParameter(string name, string value) =>
            new OracleParameter(name, OracleDbType.NVarchar2, 1024) { Value = (object)value ?? DBNull.Value };

        /// <summary>
        /// Always NCLOB, whatever the length, so scheme text and JSON lists of any size bind.
        /// </summary>
        private static OracleParameter TextParameter(string name, string value) =>
            new OracleParameter(name, OracleDbType.NClob) { Value = (object)value ?? DBNull.Value };

        /// <summary>
        /// Goes through the Guid? overload, which binds the ToByteArray bytes as RAW(16), or DBNull
        /// when there is no value.
        /// </summary>
        private static OracleParameter UuidParameter(string name, Guid? value) => Parameter(name, value);

        /// <summary>
        /// The object overload maps a bool to CHAR(1) '1' or '0', the form that the IsObsolete and
        /// CanBeInlined conditions compare against.
        /// </summary>
        private static OracleParameter BooleanParameter(string name, bool value) => Parameter(name, (object)value);

        #endregion
    }
}
