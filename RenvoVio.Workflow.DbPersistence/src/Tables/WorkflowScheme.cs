using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Data;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowScheme".
    /// </summary>
    public class WorkflowScheme : DbObject<WorkflowSchemeEntity>
    {
        public WorkflowScheme(string schemaName, int commandTimeout) : base(schemaName, "WorkflowScheme", commandTimeout)
        {
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Code", Type = SqlDbType.NVarChar, Size = 256, IsKey = true },
                new ColumnInfo { Name = "Scheme", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "CanBeInlined", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "InlinedSchemes", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Tags", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }

        /// <summary>
        /// Replaces the tags of the scheme with the code: the Tags column (JSON list) and the tags
        /// inside the scheme text, in one update. A tenantId, when given, must match the row's.
        /// Returns false when no such scheme exists.
        /// </summary>
        public async Task<bool> SetSchemeTagsAsync(SqlConnection connection, string code, string tenantId,
            IEnumerable<string> tags, IWorkflowBuilder builder)
        {
            var tagList = TagHelper.PrepareTagsList(tags?.ToList() ?? new List<string>());
            // Only the columns used: the table holds more than the entity keeps (Id, the server's columns).
            var scheme = (await SelectAsync(connection, $"SELECT [Scheme], [TenantId] FROM {ObjectName} WHERE [Code] = @code",
                new SqlParameter("code", SqlDbType.NVarChar, 256) { Value = code }).ConfigureAwait(false)).FirstOrDefault();
            if (scheme == null || (tenantId != null && scheme.TenantId != tenantId))
                return false;

            string commandText = $"UPDATE {ObjectName} SET [Tags] = @tags, [Scheme] = @scheme WHERE [Code] = @code";
            int updated = await ExecuteCommandNonQueryAsync(connection, commandText,
                new SqlParameter("tags", SqlDbType.NVarChar, -1) { Value = (object)TagHelper.ToTagStringForDatabase(tagList) ?? System.DBNull.Value },
                new SqlParameter("scheme", SqlDbType.NVarChar, -1) { Value = builder.ReplaceTagsInScheme(scheme.Scheme, tagList) },
                new SqlParameter("code", SqlDbType.NVarChar, 256) { Value = code }).ConfigureAwait(false);
            return updated > 0;
        }
    }
}
