/*
 * Defines the base of a loop whose definition and progress live in process instance parameters.
 * Loops are looked up by name in a dictionary parameter, and each one keeps its state and its
 * counter in two persisted parameters whose names it holds. Subclasses supply InitAsync, DoStep
 * and ConditionValid, and the base builds the previous, current and next lookups, stepping and
 * completion from them. InitAsync sets the first state and counter, DoStepAsyncAsync advances the
 * stored counter by one step, and CompleteAsync clears it.
 */
using Newtonsoft.Json;

using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.LoopsPlugin.Other;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin;

/// <summary>
/// Registers a converter for both Newtonsoft.Json and System.Text.Json serialization of this
/// abstract type.
/// </summary>
[JsonConverter(typeof(NewtonsoftLoopTypeConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(SystemTextLoopTypeConverter))]
public abstract class Loop
{
    public string Name;
    public string StateParameterName;
    public string CounterValueParameterName;
    public StepsType StepType;
    public bool IncludeLastValue = false;

    public abstract string LoopType { get; }
    protected abstract bool ConditionValid(LoopCounter counter);
    public abstract Task InitAsync(ProcessInstance processInstance);
    protected abstract LoopCounter DoStep(LoopCounter counter, StepsType stepType);

    public static async Task<Loop> GetLoopAsync(ProcessInstance processInstance, String loopName)
    {
        var loops = await
            processInstance
            .GetParameterAsync<Dictionary<string, Loop>>(ParametersLoopPlugin.LoopsDictionary.Name())
            .ConfigureAwait(false);

        // A null dictionary yields null, but a name missing from a present dictionary makes the
        // indexer throw KeyNotFoundException.
        return loops?[loopName];
    }

    public async Task SetStateAsync(ProcessInstance processInstance, LoopState loopState)
    {
        await processInstance.SetParameterAsync(StateParameterName, loopState, ParameterPurpose.Persistence).ConfigureAwait(false);
    }

    public async Task<LoopState> GetStateAsync(ProcessInstance processInstance)
    {
        return await processInstance.GetParameterAsync<LoopState>(StateParameterName).ConfigureAwait(false);
    }

    protected async Task<LoopCounter> GetCounterAsync(ProcessInstance processInstance)
    {
        var counter =
            await processInstance.GetParameterAsync<LoopCounter>(CounterValueParameterName).ConfigureAwait(false);

        return counter?.Clone(); //need to copy to evade writing to the parameter without SetParameter
    }

    protected async Task SetCounterAsync(ProcessInstance processInstance, LoopCounter counter)
    {
        await processInstance.SetParameterAsync(CounterValueParameterName, counter?.Clone(),
            ParameterPurpose.Persistence).ConfigureAwait(false); //need to copy to save in DB
    }

    /// <returns>Null if no prev</returns>
    public async Task<LoopCounter> GetPrevCounterValueAsync(ProcessInstance processInstance)
    {
        var counter = await GetCounterAsync(processInstance).ConfigureAwait(false);

        // Index 1 is the first item, so a previous value exists only from index 2; it is found by
        // stepping the copy against StepType, e.g. an incrementing int loop at index 3 with value
        // 7 and Step 2 gives index 2, value 5.
        if (counter == null || counter.Index < 2)
        {
            return null;
        }

        return DoStep(counter, StepType == StepsType.Decrement ? StepsType.Increment : StepsType.Decrement);
    }

    /// <returns>Null if no current</returns>
    public async Task<LoopCounter> GetCurrentCounterValueAsync(ProcessInstance processInstance)
    {
        var counter = await GetCounterAsync(processInstance).ConfigureAwait(false);

        // An index below 1 also counts as having no current value.
        if (counter == null || counter.Index < 1)
        {
            return null;
        }

        return counter?.Clone();
    }

    /// <returns>Null if no next</returns>
    public async Task<LoopCounter> GetNextCounterValueAsync(ProcessInstance processInstance)
    {
        var counter = await GetCounterAsync(processInstance).ConfigureAwait(false);

        if (counter == null)
        {
            return null;
        }

        counter = DoStep(counter, StepType);
        // The step runs on a copy, so the stored counter is unchanged; a step that fails the end
        // test yields null.
        return ConditionValid(counter) ? counter : null;
    }

    public async Task<bool> IsCompletedAsync(ProcessInstance processInstance)
    {
        // Completed means one more step would fail the end test; the current value itself is not
        // checked.
        var counter = await GetNextCounterValueAsync(processInstance).ConfigureAwait(false);
        return counter == null;
    }

    public async Task DoStepAsyncAsync(ProcessInstance processInstance)
    {
        var counter = await GetCounterAsync(processInstance).ConfigureAwait(false);
        await SetCounterAsync(processInstance, DoStep(counter, StepType)).ConfigureAwait(false);
    }

    public async Task ContinueAsync(ProcessInstance processInstance)
    {
        await SetStateAsync(processInstance, LoopState.Continue).ConfigureAwait(false);
    }

    public async Task BreakAsync(ProcessInstance processInstance)
    {
        await SetStateAsync(processInstance, LoopState.Break).ConfigureAwait(false);
    }

    public async Task CompleteAsync(ProcessInstance processInstance)
    {
        await SetStateAsync(processInstance, LoopState.Complete).ConfigureAwait(false);
        // Clearing the counter makes the prev, current and next lookups return null afterwards.
        await SetCounterAsync(processInstance, null).ConfigureAwait(false);
    }
}
