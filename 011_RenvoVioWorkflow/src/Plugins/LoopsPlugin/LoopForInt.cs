/*
 * Loops over integers held as text, adding or subtracting Step on each move and testing the result
 * against EndValue.
 */
using RenvoVio.Workflow.Core;

using System;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin;

public class LoopForInt : LoopFor<int, int>
{
    public override string LoopType => nameof(LoopForInt);

    protected override LoopCounter DoStep(LoopCounter counter, StepsType stepType)
    {
        var value = int.Parse(Extensions.CastAs<String>(counter.Value));

        // A step in the loop's own direction is the next one, whichever way the value moves.
        if (stepType == StepType)
        {
            counter.NextStep(DoStepForValue(value, stepType).ToString());
        }
        else
        {
            counter.PrevStep(DoStepForValue(value, stepType).ToString());
        }

        return counter;
    }

    /// <summary>
    /// Example: start 1, Step 2, EndValue 5, Increment: values 1 and 3 pass and 5 fails, so the
    /// loop completes after 3; with IncludeLastValue, 5 passes too.
    /// </summary>
    protected override bool ConditionValid(LoopCounter counter)
    {
        var value = int.Parse(Extensions.CastAs<String>(counter.Value));
        var isInc = StepType == StepsType.Increment;
        if (IncludeLastValue)
        {
            return isInc ? value <= EndValue : value >= EndValue;
        }

        return isInc ? value < EndValue : value > EndValue;
    }

    /// <summary>
    /// Step is applied as given, so the direction comes only from stepType.
    /// </summary>
    protected int DoStepForValue(int value, StepsType stepType)
    {
        return (stepType == StepsType.Increment) ? value + Step : value - Step;
    }
}
