/*
 * Lets a caller that holds one WorkflowRuntime list actors together with the commands open to
 * them. The process-instance overload builds a tree filter that starts at that instance and takes
 * in it and everything below it. It then hands off to the filter overload, which is the only route
 * to the shared internal lookup.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Runtime;

public class ActorsApi
{
    private readonly WorkflowRuntime _runtimeOwner;

    public ActorsApi(WorkflowRuntime runtimeOwner) => _runtimeOwner = runtimeOwner;

    public async Task<Dictionary<string, List<CommandWithClassifier>>> GetActorsWithCommandsAsync(
        ProcessInstance processInstance,
        List<TransitionClassifier> classifiers = default,
        CancellationToken token = default)
    {
        var filterObject = new TreeSearchFilter(processInstance)
        {
            StartFrom = TreeSearchStart.FromMe,
            Include = TreeSearchInclude.AllDownIncludeStartPoint
        };

        return await GetActorsWithCommandsAsync(filterObject, classifiers, token).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, List<CommandWithClassifier>>> GetActorsWithCommandsAsync(
        TreeSearchFilter filter,
        List<TransitionClassifier> classifiers = default,
        CancellationToken token = default)
    {
        // Passes false for condition checking and no actor filter, so the only inputs that differ
        // between callers are the tree filter and the classifier list.
        var result = await WorkflowRuntimeGetActorsApi.GetAllActorsWithCommandsForCommandTransitionsInternalAsync(
            _runtimeOwner, filter,
            classifiers, false, default, token).ConfigureAwait(false);

        return result;
    }
}
