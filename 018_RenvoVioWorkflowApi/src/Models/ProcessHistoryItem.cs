/*
 * Converts a workflow runtime history record into the API's own record type. The constructor
 * copies each field one to one, and it re-maps the transition classifier between the two enum
 * types by name. The init-only properties keep each instance fixed after construction. The
 * attributes on the classifier make both Newtonsoft.Json and System.Text.Json write it as its name
 * rather than as a number.
 */
namespace RenvoVio.Workflow.Api.Models;

internal record ProcessHistoryItem
{
    public ProcessHistoryItem(Core.Runtime.ProcessHistoryItem item)
    {
        ProcessId = item.ProcessId;
        ActorIdentityId = item.ActorIdentityId;
        ExecutorName = item.ExecutorName;
        ActorName = item.ActorName;
        ExecutorIdentityId = item.ExecutorIdentityId;
        FromActivityName = item.FromActivityName;
        FromStateName = item.FromStateName;
        IsFinalised = item.IsFinalised;
        ToActivityName = item.ToActivityName;
        ToStateName = item.ToStateName;
        // The two enums are matched by member name, not by numeric value, so each core classifier
        // name must also exist in the API enum. Enum.Parse throws ArgumentException when it does
        // not.
        TransitionClassifier = Enum.Parse<TransitionClassifier>(item.TransitionClassifier.ToString());
        TransitionTime = item.TransitionTime;
        TriggerName = item.TriggerName;
        StartTransitionTime = item.StartTransitionTime;
        TransitionDuration = item.TransitionDuration;
    }

    public Guid ProcessId { get; init; }
    public string? ActorIdentityId { get; init; }
    public string ExecutorName { get; init; }
    public string? ActorName { get; init; }
    public string? ExecutorIdentityId { get; init; }
    public string? FromActivityName { get; init; }
    public string? FromStateName { get; init; }
    public bool IsFinalised { get; init; }
    public string? ToActivityName { get; init; }
    public string? ToStateName { get; init; }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public TransitionClassifier TransitionClassifier { get; init; }

    public DateTime TransitionTime { get; init; }
    public string? TriggerName { get; init; }
    public DateTime? StartTransitionTime { get; init; }
    public long? TransitionDuration { get; init; }
}
