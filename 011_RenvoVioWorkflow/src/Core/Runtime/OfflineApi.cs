/*
 * Builds approval maps from a scheme's transitions and replays commands that were recorded
 * offline. The scheme overload walks the transitions, keeps those that an optional async predicate
 * accepts, and collects the activities and edges they touch. The instance overload adds an
 * authorization predicate for one identity and marks the activities currently held by the process
 * or any process in its tree. Batch execution groups commands by process and runs each group in
 * recorded-time order. A group stops at its first exception, and results are returned at the
 * caller's original positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.ApprovalMap;
using Task = System.Threading.Tasks.Task;

namespace RenvoVio.Workflow.Core.Runtime;

public sealed class OfflineApi
{
    private readonly WorkflowRuntime _runtimeOwner;
    public OfflineApi(WorkflowRuntime runtimeOwner) => _runtimeOwner = runtimeOwner;

    /// <summary>
    /// Every transition that passes the filters registers its From activity, even when it adds no
    /// edge. For example, a timer transition from A to B adds A with no new edge and leaves B out
    /// unless another transition brings it in.
    /// </summary>
    public async Task<Dictionary<string, ActivityDto>> GetApprovalMapAsync(
            ProcessDefinition scheme,
            Func<TransitionDefinition, Task<bool>> predicate = default,
            bool ignoreSubprocesses = false)
    {
        var result = new Dictionary<string, ActivityDto>();

        foreach (var transition in scheme.Transitions)
        {
            // A transition is skipped when either end lies inside a subprocess, meaning a nesting
            // level above zero.
            if (ignoreSubprocesses && (transition.From.NestingLevel > 0 || transition.To.NestingLevel > 0))
            {
                continue;
            }

            // A null predicate becomes an already completed true, so every transition not skipped
            // above passes.
            var predicateResult = await (predicate?.Invoke(transition) ?? Task.FromResult(true)).ConfigureAwait(false);

            if (!predicateResult)
            {
                continue;
            }

            ActivityDto.AddIfNotExistsTo(result, transition.From, scheme, out ActivityDto from);

            // Edges are drawn only for command triggers and for auto triggers marked as always
            // transitions; only then is the target activity registered too.
            if (transition.Trigger.Type == TriggerType.Command
                || (transition.Trigger.Type == TriggerType.Auto && transition.IsAlwaysTransition))
            {
                from.Transitions.Add(new TransitionDto(transition, scheme));
                ActivityDto.AddIfNotExistsTo(result, transition.To, scheme, out _);
            }
        }

        return result;
    }

    /// <summary>
    /// A null or empty identityId makes the predicate false for every transition, so the map comes
    /// back empty and nothing is marked current.
    /// </summary>
    public async Task<Dictionary<string, ActivityDto>> GetApprovalMapAsync(ProcessInstance pi, string identityId)
    {
        var tree = await _runtimeOwner.GetProcessInstancesTreeAsync(pi).ConfigureAwait(false);

        var approvalMap = await GetApprovalMapAsync(
            scheme: pi.ProcessScheme,
            predicate: async transition =>
            {
                var authorized = !string.IsNullOrEmpty(identityId)
                    && await _runtimeOwner.AuthorizationRuleExecutor.ValidateActorAsync(pi, identityId, transition).ConfigureAwait(false);

                return authorized;
            },
            false).ConfigureAwait(false);

        var ids = tree.GetAllChildrenIds();
        ids.Add(tree.Id);

        // All activity-name lookups start together and are awaited as one, so a failure in any
        // lookup fails the whole call.
        var states = ids.Select(_runtimeOwner.GetCurrentActivityNameAsync);

        var names = await Task.WhenAll(states).ConfigureAwait(false);

        foreach (var state in names)
        {
            // A current activity that has no entry in the map, for example one with no authorized
            // transitions, is passed over.
            if (approvalMap.TryGetValue(state, out var activity))
            {
                activity.IsCurrent = true;
            }
        }

        return approvalMap;
    }

    public async Task<List<CommandExecutionResult>> ExecuteSomeCommandsAsync(IEnumerable<Command> commands)
    {
        // Each process's results come back in the caller's order of that process's commands, so
        // they are put back at the positions of those commands. Matching by name alone would mix
        // up the results of different processes that share command names.
        var list = commands.ToList();
        var result = new CommandExecutionResult[list.Count];

        // Worked example: commands a(P1), b(P2), c(P1) give a P1 group at positions 0 and 2 and a
        // P2 group at position 1. P1's two results fill slots 0 and 2, and P2's result fills slot
        // 1. This relies on the per-process overload returning results in its input order.
        foreach (var processCommands in list.Select((command, index) => (command, index)).GroupBy(c => c.command.ProcessId))
        {
            var executed = await ExecuteSomeCommandsAsync(processCommands.Key, processCommands.Select(c => c.command).ToArray()).ConfigureAwait(false);
            var k = 0;
            foreach (var (_, index) in processCommands)
            {
                result[index] = executed[k++];
            }
        }

        return result.ToList();
    }

    /// <summary>
    /// Returns one result per input command. Only an exception breaks the chain; a "not found"
    /// command is thrown on purpose to count as one. An executed command whose result reports
    /// failure does not stop the commands after it.
    /// </summary>
    public async Task<List<CommandExecutionResult>> ExecuteSomeCommandsAsync(Guid processId, IEnumerable<Command> commands)
    {
        var isExecuteFailed = false;
        var result = new List<CommandExecutionResult>();
        // Commands run in DateTime order, the order in which they were recorded offline. Results
        // are reordered afterwards by position, since a name may repeat.
        var list = commands.ToList();
        // OrderBy is stable, so commands with equal DateTime keep the caller's order. For example,
        // times 5, 1 and 3 give the run order [1, 2, 0].
        var order = Enumerable.Range(0, list.Count).OrderBy(i => list[i].DateTime).ToList();

        foreach (var command in order.Select(i => list[i]))
        {
            // Once a command has thrown, the commands after it are not attempted and each gets an
            // interrupted result.
            if (isExecuteFailed)
            {
                result.Add(new CommandExecutionResult(command.Name, false, null, "The command chain is interrupted."));
                continue;
            }

            // An empty process id fails each command on its own and does not set the chain-break
            // flag.
            if (processId.Equals(Guid.Empty))
            {
                result.Add(new CommandExecutionResult(command.Name, false, null, "Process doesn't exists."));
                continue;
            }

            try
            {
                // Asks for the commands that the recorded identity may run under the recorded
                // name, then takes the first match.
                var availableCommands = await _runtimeOwner
                    .GetAvailableCommandsAsync(processId, new List<string> { command.IdentityId }, command.Name)
                    .ConfigureAwait(false);

                var wfCommand = availableCommands?.FirstOrDefault();

                if (wfCommand != default)
                {
                    // The recorded identity is passed in both identity positions of the execute
                    // call.
                    result.Add(await _runtimeOwner.ExecuteCommandAsync(wfCommand, command.IdentityId, command.IdentityId).ConfigureAwait(false));
                }
                else
                {
                    throw new Exception("Command didn't found.");
                }
            }
            catch (Exception exception)
            {
                isExecuteFailed = true;
                result.Add(new CommandExecutionResult(command.Name, false, null, exception.Message));
            }
        }

        // The i-th result belongs to the i-th command run and goes back to that command's position.
        var sorted = new CommandExecutionResult[list.Count];
        for (var i = 0; i < order.Count; i++)
        {
            // Continuing the example with order [1, 2, 0]: the first result run goes to slot 1,
            // the second to slot 2 and the third to slot 0.
            sorted[order[i]] = result[i];
        }

        return sorted.ToList();
    }
}
