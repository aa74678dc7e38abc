/*
 * Wires the server to the engine's persistence provider. It points the static server-table holders
 * at it, creates the logging, CORS, settings-source and callback services, caches the admin
 * security settings and tracks the errors of global code action compilations.
 */
using System;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Services.Cors;

using LoggerFactory = RenvoVio.Logging.LoggerFactory;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// Builds the server services over the runtime's persistence provider. The database schema
        /// (engine and server tables) must exist by now: several services load their stored
        /// settings here.
        /// </summary>
        private void InitWiring()
        {
            // Done first, because the static holders it sets must be in place before the services
            // below use the server's tables.
            SetServerTables(WorkflowRuntime.PersistenceProvider);

            LoggerFactory = new LoggerFactory(WorkflowRuntime.PersistenceProvider, ServerSettings.DefaultLoggerConfig);
            CorsManager = new CorsManager(WorkflowRuntime.PersistenceProvider, ServerSettings.DefaultCorsSettings);
            MultiServerSettingsSource = new DefaultMultiServerSettingsSource(WorkflowRuntime);
            SingleServerSettingsSource = new DefaultSingleServerSettingsSource(WorkflowRuntime);

            // The callback provider reads Instance in its constructor.
            CallbackProvider = new Callback.CallbackProvider();

            // Fills the cached admin login, password hash and AuthEnabled flag read by GetAuthInfo
            // and CheckAuthorizationAsync.
            ResetSecuritySettings();
            WorkflowRuntime.GlobalCodeActionsCompiled += OnGlobalCodeActionsCompiled;
        }

        /// <summary>
        /// The server's own tables are reached through static holders, one per SQL provider.
        /// </summary>
        private static void SetServerTables(IPersistenceProvider provider)
        {
            // A provider of any other type matches no case, and every holder keeps whatever it
            // held before.
            switch (provider)
            {
                case MSSQLProvider mssql:
                    // The holder is static, so a second runtime over the same database kind
                    // replaces what the first one set.
                    MSSQLProviderExtensions.Provider = new WorkflowServerMSSQLProvider(mssql);
                    break;
                case PostgreSQLProvider pg:
                    PostgreSQLProviderExtensions.Provider = new WorkflowServerPostgreSQLProvider(pg);
                    break;
                case MySQLProvider mysql:
                    MySQLProviderExtensions.Provider = new WorkflowServerMySQLProvider(mysql);
                    break;
                case OracleProvider oracle:
                    OracleProviderExtensions.Provider = new WorkflowServerOracleProvider(oracle);
                    break;
            }
        }

        private void OnGlobalCodeActionsCompiled(object sender, CodeActionsCompiledEventArgs e)
        {
            // Cleared before copying, so errors of an earlier compilation do not stay behind. A
            // null Errors leaves the dictionary empty.
            CodeActionErrors.Clear();
            if (e.Errors == null)
            {
                return;
            }

            foreach (var error in e.Errors)
            {
                CodeActionErrors[error.Key] = error.Value;
            }
        }
    }
}
