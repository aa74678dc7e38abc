using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime.ProcessRestoring
{
    /// <summary>
    /// Decides how a process left unfinished by a stopped server is restored. The runtime asks its
    /// restorers in order, and the first one that claims the process gives the decision.
    /// </summary>
    public interface IProcessRestorer
    {
        /// <summary>
        /// Whether this restorer decides for a process of the scheme. status is the status the
        /// default restore would set (Terminated or Error).
        /// </summary>
        bool NeedCustomRestore(string schemeCode, ProcessStatus status);

        /// <summary>
        /// The restore decision for the process; its persisted parameters are already loaded.
        /// Null or RestoreDecision.Default takes the default restore.
        /// </summary>
        RestoreDecision GetCustomRestoreDecision(ProcessInstance processInstance);
    }
}
