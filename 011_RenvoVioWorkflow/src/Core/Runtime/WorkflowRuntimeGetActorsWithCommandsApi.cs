/*
 * Extension methods on WorkflowRuntime that look up actors with their commands across a process
 * tree. Each public async overload narrows its inputs to a TreeSearchFilter and a classifier list.
 * It then ends in the shared internal lookup, with condition checking off and no actor filter. The
 * named variants fix the classifier list: Direct; Direct with NotSpecified; or Reverse. The "All"
 * variant passes the default list. GetFilteredActorsAsync is the only path that forwards a
 * condition flag and an actor predicate. The synchronous wrappers block on the Result of their
 * async counterparts and take no cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Runtime;

public static class WorkflowRuntimeGetActorsWithCommandsApi
{
    /// <summary>
    /// Passes the default classifier list rather than an explicit one; how a null list is treated
    /// is left to the internal lookup.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForAllCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            bool beginningWithRoot = false,
            string activityName = default,
            CancellationToken token = default) =>
        await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            processId,
            default,
            beginningWithRoot,
            activityName,
            token).ConfigureAwait(false);

    /// <summary>
    /// Internal entry point and the only one here that forwards checkConditions and actorsFilter.
    /// The search always starts at the given process and covers it and its descendants, with no
    /// classifier list and no activity name.
    /// </summary>
    internal static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetFilteredActorsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            Func<string, bool> actorsFilter,
            bool checkConditions,
            CancellationToken token = default)
    {
        var filterObject = new TreeSearchFilter(processId)
        {
            StartFrom = TreeSearchStart.FromMe,
            Include = TreeSearchInclude.AllDownIncludeStartPoint
        };

        var result = await WorkflowRuntimeGetActorsApi.GetAllActorsWithCommandsForCommandTransitionsInternalAsync(
            runtime,
            filterObject,
            default,
            checkConditions,
            actorsFilter,
            token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Limits the lookup to transitions classified Direct; a new single-item list is built on each
    /// call.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForDirectCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            bool beginningWithRoot = false,
            string activityName = default,
            CancellationToken token = default)
    {
        return await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            processId,
            classifiers: new List<TransitionClassifier> { TransitionClassifier.Direct },
            beginningWithRoot,
            activityName,
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes in both Direct transitions and those whose classifier is NotSpecified.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForDirectAndUndefinedCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            bool beginningWithRoot = false,
            string activityName = default,
            CancellationToken token = default)
    {
        return await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            processId,
            classifiers: new List<TransitionClassifier>
            {
                TransitionClassifier.Direct,
                TransitionClassifier.NotSpecified
            },
            beginningWithRoot,
            activityName,
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Limits the lookup to Reverse transitions; otherwise it is the same as the Direct variant.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForReverseCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            bool beginningWithRoot = false,
            string activityName = default,
            CancellationToken token = default)
    {
        return await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            processId,
            classifiers: new List<TransitionClassifier> { TransitionClassifier.Reverse },
            beginningWithRoot,
            activityName,
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// Every processId-based variant passes through here. beginningWithRoot switches the start from
    /// the process itself to its direct root, while the search still covers the start point and
    /// everything below. A default activityName leaves the filter's ActivityName null.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            Guid processId,
            List<TransitionClassifier> classifiers,
            bool beginningWithRoot = false,
            string activityName = default,
            CancellationToken token = default)
    {
        var filterObject = new TreeSearchFilter(processId)
        {
            StartFrom = beginningWithRoot ? TreeSearchStart.FromDirectRoot : TreeSearchStart.FromMe,
            Include = TreeSearchInclude.AllDownIncludeStartPoint,
            ActivityName = activityName
        };

        var result = await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            filterObject,
            classifiers,
            token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Builds the same filter as ActorsApi does for a process instance: start at the instance, take
    /// in it and all below. No root or activity-name option is offered on this path.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            ProcessInstance processInstance,
            List<TransitionClassifier> classifiers = default,
            CancellationToken token = default)
    {
        var filterObject = new TreeSearchFilter(processInstance)
        {
            StartFrom = TreeSearchStart.FromMe,
            Include = TreeSearchInclude.AllDownIncludeStartPoint
        };

        var result = await runtime.GetAllActorsWithCommandsForCommandTransitionsAsync(
            filterObject,
            classifiers,
            token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Hub that every public async overload reaches. It passes false for condition checking and a
    /// default actor filter to the internal lookup.
    /// </summary>
    public static async Task<Dictionary<string, List<CommandWithClassifier>>>
        GetAllActorsWithCommandsForCommandTransitionsAsync(
            this WorkflowRuntime runtime,
            TreeSearchFilter filter,
            List<TransitionClassifier> classifiers = default,
            CancellationToken token = default)
    {
        var result = await WorkflowRuntimeGetActorsApi.GetAllActorsWithCommandsForCommandTransitionsInternalAsync(
            runtime,
            filter,
            classifiers,
            false,
            default,
            token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Blocks the calling thread until the lookup completes. Because it reads Task.Result, an
    /// exception arrives wrapped in an AggregateException, and the call cannot be cancelled.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForAllCommandTransitions(
        this WorkflowRuntime runtime,
        Guid processId,
        bool beginningWithRoot = false,
        string activityName = default) =>
        runtime
            .GetAllActorsWithCommandsForAllCommandTransitionsAsync(processId, beginningWithRoot, activityName)
            .Result;

    /// <summary>
    /// Blocking wrapper over the Direct-only lookup, with the same AggregateException and
    /// no-cancellation behaviour as the wrapper above.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForDirectCommandTransitions(
        this WorkflowRuntime runtime,
        Guid processId,
        bool beginningWithRoot = false,
        string activityName = default) =>
        runtime
            .GetAllActorsWithCommandsForDirectCommandTransitionsAsync(processId, beginningWithRoot, activityName)
            .Result;

    /// <summary>
    /// Blocking wrapper over the Direct plus NotSpecified lookup.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForDirectAndUndefinedCommandTransitions(
        this WorkflowRuntime runtime,
        Guid processId,
        bool beginningWithRoot = false,
        string activityName = default) =>
        runtime
            .GetAllActorsWithCommandsForDirectAndUndefinedCommandTransitionsAsync(processId, beginningWithRoot, activityName)
            .Result;

    /// <summary>
    /// Blocking wrapper over the Reverse-only lookup.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForReverseCommandTransitions(
        this WorkflowRuntime runtime,
        Guid processId,
        bool beginningWithRoot = false,
        string activityName = default) =>
        runtime
            .GetAllActorsWithCommandsForReverseCommandTransitionsAsync(processId, beginningWithRoot, activityName)
            .Result;

    /// <summary>
    /// Blocking wrapper over the processId overload that takes an explicit classifier list. The
    /// async call runs with a default token.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForCommandTransitions(
        this WorkflowRuntime runtime,
        Guid processId,
        List<TransitionClassifier> classifiers,
        bool beginningWithRoot = false,
        string activityName = default) =>
        runtime
            .GetAllActorsWithCommandsForCommandTransitionsAsync(
                processId,
                classifiers,
                beginningWithRoot,
                activityName)
            .Result;

    /// <summary>
    /// Blocking wrapper over the process-instance overload; the search starts at the instance and
    /// covers everything below it.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForCommandTransitions(
        this WorkflowRuntime runtime,
        ProcessInstance processInstance,
        List<TransitionClassifier> classifiers = default) =>
        runtime
            .GetAllActorsWithCommandsForCommandTransitionsAsync(processInstance, classifiers)
            .Result;

    /// <summary>
    /// Blocking wrapper over the filter hub, so the caller's filter settings pass through
    /// unchanged.
    /// </summary>
    public static Dictionary<string, List<CommandWithClassifier>> GetAllActorsWithCommandsForCommandTransitions(
        this WorkflowRuntime runtime,
        TreeSearchFilter filter,
        List<TransitionClassifier> classifiers = default) =>
        runtime
            .GetAllActorsWithCommandsForCommandTransitionsAsync(filter, classifiers)
            .Result;
}
