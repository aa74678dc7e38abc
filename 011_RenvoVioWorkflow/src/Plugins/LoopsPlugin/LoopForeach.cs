/*
 * Walks a fixed list of values in order, always incrementing with the last item included; the
 * counter holds the item itself rather than text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin;

public class LoopForeach : Loop
{
    public List<object> Values;

    public override string LoopType => nameof(LoopForeach);

    public LoopForeach(List<object> values)
    {
        StepType = StepsType.Increment;
        IncludeLastValue = true;
        Values = values;
    }

    public override async Task InitAsync(ProcessInstance processInstance)
    {
        // An empty list sets Break and stores no counter.
        bool isConditionValid = Values.Count > 0;
        await SetStateAsync(processInstance, isConditionValid ? LoopState.Continue : LoopState.Break)
            .ConfigureAwait(false);

        if (isConditionValid)
        {
            await SetCounterAsync(processInstance, new LoopCounter(1, Values.First())).ConfigureAwait(false);
        }
    }

    protected override LoopCounter DoStep(LoopCounter counter, StepsType stepType)
    {
        bool isNext = stepType == StepsType.Increment;
        // Index is 1-based, so next reads Values[Index] and previous Values[Index-2], e.g. at
        // index 2 next is Values[2] and previous Values[0]; an index out of range returns null.
        int nextIndex = isNext ? counter.Index : counter.Index - 2;

        if (nextIndex >= Values.Count || nextIndex < 0)
        {
            return null;
        }

        if (isNext)
        {
            counter.NextStep(Values.ElementAt(nextIndex));
        }
        else
        {
            counter.PrevStep(Values.ElementAt(nextIndex));
        }

        return counter;
    }

    protected override bool ConditionValid(LoopCounter counter)
    {
        if (counter == null)
        {
            return false;
        }

        // A null counter marks the end of the list; any other counter passes when its value
        // differs from the last item or its index is positive.
        return !Equals(counter.Value, Values.Last()) || counter.Index > 0;
    }
}
