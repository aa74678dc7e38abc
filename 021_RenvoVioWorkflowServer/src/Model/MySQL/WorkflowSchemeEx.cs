using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	/// <summary>
	/// Maps the shared workflowscheme table with the server's extra scheme columns. Code, not Id,
	/// is the key, so lookups and updates go by scheme code.
	/// </summary>
	public class WorkflowSchemeEx : DbObject<WorkflowSchemeExEntity>
	{
		public WorkflowSchemeEx(int commandTimeout) : base("workflowscheme", commandTimeout)
		{
			DBColumns.AddRange(new[]
				{
					new ColumnInfo{Name = "Id", Type = MySqlDbType.Binary},
					new ColumnInfo{Name = "Code", IsKey = true},
					new ColumnInfo{Name = "TenantId"},
					new ColumnInfo{Name = "Scheme", Type = MySqlDbType.LongText},
					new ColumnInfo{Name = "DeleteFinalized", Type = MySqlDbType.Bit},
					new ColumnInfo{Name = "DontFillIndox", Type = MySqlDbType.Bit},
					new ColumnInfo{Name = "DontPreExecute", Type = MySqlDbType.Bit},
					new ColumnInfo{Name = "Tags", Type = MySqlDbType.LongText},
					new ColumnInfo{Name = "AutoStart", Type = MySqlDbType.Bit},
					new ColumnInfo{Name = "DefaultForm", Type = MySqlDbType.LongText}
				}
			);
		}
	}
}
