/*
 * Trigger sources: a command, automatic, or a timer.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum TriggerType
    {
        Command,
        Auto,
        Timer
    }
}
