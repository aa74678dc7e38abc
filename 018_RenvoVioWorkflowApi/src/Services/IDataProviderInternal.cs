/*
 * Extends IDataProvider with a connection test and one property per operation area, from approvals
 * to transitions, so that callers reach each area's interface through one provider object.
 */
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Services;
internal interface IDataProviderInternal : IDataProvider
{
    Task TestConnection();
    IApprovals Approvals { get; }
    IGlobalParameters GlobalParameters { get; }
    IInboxEntries InboxEntries { get; }
    IParameters Parameters { get; }
    IProcesses Processes { get; }
    IRuntimes Runtimes { get; }
    ISchemes Schemes { get; }
    IStatuses Statuses { get; }
    ITimers Timers { get; }
    ITransitions Transitions { get; }

}
