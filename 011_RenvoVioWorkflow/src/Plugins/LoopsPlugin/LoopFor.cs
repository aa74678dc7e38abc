/*
 * Base for ranged loops over a start, step and end. InitAsync stores the start as text at index 1
 * and sets Continue, or sets Break and stores no counter when the start already fails the end
 * test.
 */
using RenvoVio.Workflow.Core.Model;

using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.LoopsPlugin;

public abstract class LoopFor<TStartEndValues, TStep> : Loop
{
    public TStartEndValues StartValue;
    public TStep Step;
    public TStartEndValues EndValue;

    public override async Task InitAsync(ProcessInstance processInstance)
    {
        var counter = new LoopCounter(1, StartValue.ToString());
        bool isConditionValid = ConditionValid(counter);

        await SetStateAsync(processInstance, isConditionValid ? LoopState.Continue : LoopState.Break)
            .ConfigureAwait(false);

        if (isConditionValid)
        {
            await SetCounterAsync(processInstance, counter).ConfigureAwait(false);
        }
    }
}
