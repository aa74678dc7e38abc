/*
 * Loops over dates, keeping the counter value as text that is parsed back with DateTime.Parse for
 * every step and test; Step is an interval string applied through HelperDateTime.
 */
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;

using System;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin;

public class LoopForDateTime : LoopFor<DateTime, String>
{
    public override string LoopType => nameof(LoopForDateTime);

    protected override LoopCounter DoStep(LoopCounter counter, StepsType stepType)
    {
        // Values are written with DateTime.ToString() and read with DateTime.Parse, both in the
        // current culture.
        var value = DateTime.Parse(Extensions.CastAs<String>(counter.Value));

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
    /// IncludeLastValue decides whether a value equal to EndValue still runs; the comparison flips
    /// for a decrementing loop.
    /// </summary>
    protected override bool ConditionValid(LoopCounter counter)
    {
        var value = DateTime.Parse(Extensions.CastAs<String>(counter.Value));

        bool isInc = StepType == StepsType.Increment;
        if (IncludeLastValue)
        {
            return isInc ? value <= EndValue : value >= EndValue;
        }

        return isInc ? value < EndValue : value > EndValue;
    }

    protected DateTime DoStepForValue(DateTime value, StepsType stepType)
    {
        return stepType == StepsType.Increment
            ? HelperDateTime.AddInterval(value, Step)
            : HelperDateTime.SubtractInterval(value, Step);
    }
}
