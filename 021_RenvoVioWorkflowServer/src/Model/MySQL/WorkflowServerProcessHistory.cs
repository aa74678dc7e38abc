/*
 * Declares the workflowserverprocesshistory table layout for WorkflowServerProcessHistoryEntity
 * and adds no queries of its own, so any access goes through the DbObject base class.
 */
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	public class WorkflowServerProcessHistory : DbObject<WorkflowServerProcessHistoryEntity>
	{
		public WorkflowServerProcessHistory(int commandTimeout) : base("workflowserverprocesshistory", commandTimeout)
		{
			// Columns without a Type, such as IdentityId, the state names and Command, take
			// whatever default ColumnInfo provides. Id is the only key.
			DBColumns.AddRange(new[]
				{
					new ColumnInfo{Name = "Id", Type =  MySqlDbType.Binary, IsKey = true },
					new ColumnInfo{Name = "ProcessId", Type =  MySqlDbType.Binary},
					new ColumnInfo{Name = "IdentityId"},
					new ColumnInfo{Name = "AllowedToEmployeeNames"},
					new ColumnInfo{Name = "TransitionTime", Type =  MySqlDbType.DateTime},
					new ColumnInfo{Name = "Order", Type =  MySqlDbType.Int64},
					new ColumnInfo{Name = "InitialState"},
					new ColumnInfo{Name = "DestinationState"},
					new ColumnInfo{Name = "Command"}
				}
			);

		}
	}
}
