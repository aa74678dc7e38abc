using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Logging;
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
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Services.Cors;

using LoggerFactory = RenvoVio.Logging.LoggerFactory;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// Builds the server services over the runtime's persistence provider and subscribes to the
        /// runtime's events. The database schema (engine and server tables) must exist by now:
        /// several services load their stored settings here.
        /// </summary>
        private void InitWiring()
        {
            SetServerTables(WorkflowRuntime.PersistenceProvider);

            LoggerFactory = new LoggerFactory(WorkflowRuntime.PersistenceProvider, ServerSettings.DefaultLoggerConfig);
            WorkflowRuntime.Logger = LoggerFactory.Create(WorkflowRuntime, new Logging.LogPersistenceProvider(WorkflowRuntime));
            WorkflowRuntime.ProcessLogger = LoggerFactory.CreateProcessLogger<ProcessLogger, Logging.ProcessLogPersistenceProvider>(WorkflowRuntime);

            CorsManager = new CorsManager(WorkflowRuntime.PersistenceProvider, ServerSettings.DefaultCorsSettings);
            DirectoryAccessSync = new DirectoryAccessSync(this);
            ExternalCredentialsProcessor = new ExternalCredentialsProcessor(this);
            ExternalLogonService = new ExternalLogonService(this);
            MultiServerSettingsSource = new DefaultMultiServerSettingsSource(WorkflowRuntime);
            SingleServerSettingsSource = new DefaultSingleServerSettingsSource(WorkflowRuntime);

            // The callback provider reads Instance in its constructor.
            CallbackProvider = new Callback.CallbackProvider();

            OpenIddictServerSettings.SynchronizeAsync(this).GetAwaiter().GetResult();
            Model.PublicUrl.SynchronizeAsync(this).GetAwaiter().GetResult();
            ResetSecuritySettings();

            WorkflowRuntime.GlobalCodeActionsCompiled += OnGlobalCodeActionsCompiled;
            WorkflowRuntime.OnProcessStatusChangedAsync += OnProcessStatusChangedAsync;
            WorkflowRuntime.OnProcessActivityChangedAsync += OnProcessActivityChangedAsync;
        }

        /// <summary>
        /// The server's own tables are reached through static holders, one per SQL provider.
        /// </summary>
        private static void SetServerTables(IPersistenceProvider provider)
        {
            switch (provider)
            {
                case MSSQLProvider mssql:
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

        /// <summary>
        /// Keeps the inbox and the statistics in step with the processes, and tells the callback
        /// servers. A finalized or terminated process has nothing left to approve, so its inbox
        /// is dropped; with the scheme setting DeleteFinalized the process itself goes too.
        /// </summary>
        private async Task OnProcessStatusChangedAsync(object sender, ProcessStatusChangedEventArgs e)
        {
            var start = DateTime.Now;
            var success = false;
            try
            {
                if (e.NewStatus == ProcessStatus.Finalized || e.NewStatus == ProcessStatus.Terminated)
                {
                    await DatabaseOperations.DropWorkflowInboxAsync(WorkflowRuntime, e.ProcessId).ConfigureAwait(false);
                    await DatabaseOperations.DeleteEmptyPreHistoryAsync(WorkflowRuntime, e.ProcessId).ConfigureAwait(false);

                    if (e.NewStatus == ProcessStatus.Finalized && e.SchemeCode != null &&
                        await SchemeSettings.GetDeleteFinalizedAsync(WorkflowRuntime, e.SchemeCode).ConfigureAwait(false))
                    {
                        await WorkflowRuntime.DeleteInstanceAsync(e.ProcessId).ConfigureAwait(false);
                    }
                }
                else if (e.NewStatus != ProcessStatus.Running && e.NewStatus != ProcessStatus.Deleted &&
                         (e.SchemeCode == null || !await SchemeSettings.GetDontFillInboxAsync(WorkflowRuntime, e.SchemeCode).ConfigureAwait(false)))
                {
                    await DatabaseOperations.FillInboxAsync(WorkflowRuntime, e).ConfigureAwait(false);
                }

                await CallbackProvider.NotifyProcessStatusChangedAsync(e).ConfigureAwait(false);
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                await AddStatAsync("ProcessStatusChanged", e.ProcessId, start, success).ConfigureAwait(false);
            }
        }

        private async Task OnProcessActivityChangedAsync(object sender, ProcessActivityChangedEventArgs e)
        {
            var start = DateTime.Now;
            var success = false;
            try
            {
                await CallbackProvider.NotifyProcessActivityChangedAsync(e).ConfigureAwait(false);
                success = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                await AddStatAsync("ProcessActivityChanged", e.ProcessId, start, success).ConfigureAwait(false);
            }
        }

        private async Task AddStatAsync(string operation, Guid? processId, DateTime start, bool success)
        {
            if (ServerSettings.DisableStats)
            {
                return;
            }

            try
            {
                await DatabaseOperations.AddStatAsync(WorkflowRuntime, operation, processId, start, DateTime.Now, success).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }
    }
}
