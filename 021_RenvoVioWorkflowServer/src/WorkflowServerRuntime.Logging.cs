/*
 * Points the engine's logger and process logger at the server's own log persistence providers,
 * created through the factory that InitWiring set up earlier.
 */
using RenvoVio.Logging;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        partial void InitLogging()
        {
            WorkflowRuntime.Logger = LoggerFactory.Create(WorkflowRuntime, new Logging.LogPersistenceProvider(WorkflowRuntime));
            WorkflowRuntime.ProcessLogger = LoggerFactory.CreateProcessLogger<ProcessLogger, Logging.ProcessLogPersistenceProvider>(WorkflowRuntime);
        }
    }
}
