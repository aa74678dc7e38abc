using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MySqlConnector;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowscheme`.
    /// </summary>
    public class WorkflowScheme : DbObject<WorkflowSchemeEntity>
    {
        public WorkflowScheme(int commandTimeout) : base("workflowscheme", commandTimeout)
        {
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Code", Type = MySqlDbType.VarChar, Size = 256, IsKey = true },
                new ColumnInfo { Name = "Scheme", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "CanBeInlined", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "InlinedSchemes", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Tags", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }

        /// <summary>
        /// Replaces the tags of the scheme with the code: the Tags column (JSON list) and the tags
        /// inside the scheme text, in one update. A tenantId, when given, must match the row's.
        /// Returns false when no such scheme exists.
        /// </summary>
        public async Task<bool> SetSchemeTagsAsync(MySqlConnection connection, string code, string tenantId,
            IEnumerable<string> tags, IWorkflowBuilder builder)
        {
            var tagList = TagHelper.PrepareTagsList(tags?.ToList() ?? new List<string>());
            // Only the columns used: the table holds more than the entity keeps (Id, the server's columns).
            var scheme = (await SelectAsync(connection, $"SELECT `Scheme`, `TenantId` FROM {ObjectName} WHERE `Code` = @code",
                new MySqlParameter("code", MySqlDbType.VarChar) { Value = code }).ConfigureAwait(false)).FirstOrDefault();
            if (scheme == null || (tenantId != null && scheme.TenantId != tenantId))
                return false;

            string commandText = $"UPDATE {ObjectName} SET `Tags` = @tags, `Scheme` = @scheme WHERE `Code` = @code";
            int updated = await ExecuteCommandNonQueryAsync(connection, commandText,
                new MySqlParameter("tags", MySqlDbType.LongText) { Value = (object)TagHelper.ToTagStringForDatabase(tagList) ?? System.DBNull.Value },
                new MySqlParameter("scheme", MySqlDbType.LongText) { Value = builder.ReplaceTagsInScheme(scheme.Scheme, tagList) },
                new MySqlParameter("code", MySqlDbType.VarChar) { Value = code }).ConfigureAwait(false);
            return updated > 0;
        }
    }
}
