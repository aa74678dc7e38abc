/*
 * Lets code holding an OracleProvider reach the server's extra table objects through extension
 * calls. Each method ignores its receiver and returns the matching property of the static Provider
 * field. That field must be assigned before the first call, or the call throws
 * NullReferenceException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using RenvoVio.Workflow.Oracle;

namespace RenvoVio.WorkflowServer.Model.Oracle
{
    public static class OracleProviderExtensions
    {
        /// <summary>
        /// Every OracleProvider instance shares this one holder. It is public and settable, so
        /// replacing it changes what every later extension call returns.
        /// </summary>
        public static WorkflowServerOracleProvider Provider;
        public static WorkflowProcessLogs WorkflowProcessLogs(this OracleProvider provider)
        {
            return Provider.WorkflowProcessLogs;
        }

        public static WorkflowSchemeEx WorkflowSchemeEx(this OracleProvider provider)
        {
            return Provider.WorkflowSchemeEx;
        }

        public static WorkflowServerLogs WorkflowServerLogs(this OracleProvider provider)
        {
            return Provider.WorkflowServerLogs;
        }

        public static WorkflowServerProcessHistory WorkflowServerProcessHistory(this OracleProvider provider)
        {
            return Provider.WorkflowServerProcessHistory;
        }

        public static WorkflowServerStats WorkflowServerStats(this OracleProvider provider)
        {
            return Provider.WorkflowServerStats;
        }

        public static WorkflowServerUser WorkflowServerUser(this OracleProvider provider)
        {
            return Provider.WorkflowServerUser;
        }

        public static WorkflowServerUserCredential WorkflowServerUserCredential(this OracleProvider provider)
        {
            return Provider.WorkflowServerUserCredential;
        }
    }
}
