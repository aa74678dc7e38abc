using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Services;

/// <summary>
/// One runtime and its data provider, served under one or more tenant ids.
/// </summary>
internal sealed class WorkflowTenant : IWorkflowTenant
{
    private readonly bool _disableRuntimeAutoStart;
    private readonly bool _ignoreNotCompiledGlobalActionsOnStart;

    public WorkflowTenant(
        IEnumerable<string> ids,
        WorkflowRuntime runtime,
        IDataProvider dataProvider,
        WorkflowTenantLifecycleOwnership lifecycleOwnership)
        : this(ids, runtime, dataProvider, false, false, lifecycleOwnership)
    {
    }

    public WorkflowTenant(
        IEnumerable<string> ids,
        WorkflowRuntime runtime,
        IDataProvider dataProvider,
        bool disableRuntimeAutoStart,
        bool ignoreNotCompiledGlobalActionsOnStart,
        WorkflowTenantLifecycleOwnership lifecycleOwnership)
    {
        Ids = Array.AsReadOnly(ids.ToArray());
        WorkflowRuntime = runtime;
        DataProvider = dataProvider;
        LifecycleOwnership = lifecycleOwnership;
        _disableRuntimeAutoStart = disableRuntimeAutoStart;
        _ignoreNotCompiledGlobalActionsOnStart = ignoreNotCompiledGlobalActionsOnStart;
    }

    public IReadOnlyCollection<string> Ids { get; }

    public WorkflowRuntime WorkflowRuntime { get; }

    public IDataProvider DataProvider { get; }

    public WorkflowTenantLifecycleOwnership LifecycleOwnership { get; }

    /// <summary>
    /// With auto start disabled the runtime is left for the consumer to start through the
    /// runtime API.
    /// </summary>
    public Task StartAsync()
    {
        return _disableRuntimeAutoStart
            ? Task.CompletedTask
            : WorkflowRuntime.StartAsync(_ignoreNotCompiledGlobalActionsOnStart);
    }

    /// <summary>
    /// Waits for the calls in flight without a limit; a runtime that is not running is left as
    /// it is.
    /// </summary>
    public Task ShutdownAsync()
    {
        return WorkflowRuntime.ShutdownAsync(Timeout.Infinite);
    }
}
