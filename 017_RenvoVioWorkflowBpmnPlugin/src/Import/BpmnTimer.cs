/*
 * Immutable timer description: a type that defaults to Unknown, plus an optional name and value.
 */
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public record BpmnTimer
{
    public BpmnTimerType Type { get; init;} = BpmnTimerType.Unknown;
    public string? Name { get;  init;}
    public string? Value { get;  init;}
        
}
