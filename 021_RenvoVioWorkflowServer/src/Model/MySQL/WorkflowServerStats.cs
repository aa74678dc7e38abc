/*
 * Declares the workflowserverstats table layout for WorkflowServerStatsEntity, with Id as the key,
 * and adds no queries beyond those of the DbObject base class.
 */
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	public class WorkflowServerStats : DbObject<WorkflowServerStatsEntity>
	{
		public WorkflowServerStats(int commandTimeout) : base("workflowserverstats", commandTimeout)
		{
			// Type has no explicit MySQL type and uses the ColumnInfo default. IsSuccess is stored
			// as Bit.
			DBColumns.AddRange(new[]
				{
					new ColumnInfo{Name = "Id", Type =  MySqlDbType.Binary, IsKey = true },
					new ColumnInfo{Name = "Type"},
					new ColumnInfo{Name = "DateFrom", Type =  MySqlDbType.DateTime},
					new ColumnInfo{Name = "DateTo", Type =  MySqlDbType.DateTime},
					new ColumnInfo{Name = "Duration", Type =  MySqlDbType.Int32},
					new ColumnInfo{Name = "IsSuccess", Type =  MySqlDbType.Bit},
					new ColumnInfo{Name = "ProcessId", Type =  MySqlDbType.Binary}
				}
			);
		}
	}
}
