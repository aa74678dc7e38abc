/*
 * Pairs a loop position with its untyped value; GetValue converts that value to the requested type
 * through the core CastAs helper.
 */
using RenvoVio.Workflow.Core;

namespace RenvoVio.Workflow.Plugins;

public class LoopCounter
{
    public int Index { get; set; }
    public object Value { get; set; }

    public LoopCounter(int index, object initValue)
    {
        Value = initValue;
        Index = index;
    }

    public T GetValue<T>()
    {
        return Extensions.CastAs<T>(Value);
    }
}
