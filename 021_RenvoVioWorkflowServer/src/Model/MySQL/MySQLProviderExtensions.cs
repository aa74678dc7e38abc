/*
 * Lets code holding a MySQLProvider reach the server's extra table objects through extension
 * calls. Each method ignores its receiver and returns the matching property of the static Provider
 * field. That field must be assigned before the first call, or the call throws
 * NullReferenceException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using RenvoVio.Workflow.MySQL;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
    public static class MySQLProviderExtensions
    {
        /// <summary>
        /// Every MySQLProvider instance shares this one holder. It is public and settable, so
        /// replacing it changes what every later extension call returns.
        /// </summary>
        public static WorkflowServerMySQLProvider Provider;
        public static WorkflowProcessLogs WorkflowProcessLogs(this MySQLProvider provider)
        {
            return Provider.WorkflowProcessLogs;
        }

        public static WorkflowSchemeEx WorkflowSchemeEx(this MySQLProvider provider)
        {
            return Provider.WorkflowSchemeEx;
        }

        public static WorkflowServerLogs WorkflowServerLogs(this MySQLProvider provider)
        {
            return Provider.WorkflowServerLogs;
        }

        public static WorkflowServerProcessHistory WorkflowServerProcessHistory(this MySQLProvider provider)
        {
            return Provider.WorkflowServerProcessHistory;
        }

        public static WorkflowServerStats WorkflowServerStats(this MySQLProvider provider)
        {
            return Provider.WorkflowServerStats;
        }

        public static WorkflowServerUser WorkflowServerUser(this MySQLProvider provider)
        {
            return Provider.WorkflowServerUser;
        }

        public static WorkflowServerUserCredential WorkflowServerUserCredential(this MySQLProvider provider)
        {
            return Provider.WorkflowServerUserCredential;
        }
    }
}
