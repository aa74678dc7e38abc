/*
 * Turns activity and transition data objects from the approval map into serializable records,
 * copying each field and converting each transition so its classifier becomes an enum written as
 * text.
 */
using RenvoVio.Workflow.Core.Model.ApprovalMap;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// Describes rules of being in appropriate state for current activity
/// </summary>
internal record PreExecutionActivity
{
    public PreExecutionActivity(ActivityDto dto)
    {
        Name = dto.Activity;
        State = dto.State;
        IsCurrent = dto.IsCurrent;
        IsFinal = dto.IsFinal;
        IsInitial = dto.IsInitial;
        SubprocessLevel = dto.SubprocessLevel;
        LocalizedState = dto.LocalizedState;
        // Builds one transition record per source transition, in the same order; if any classifier
        // fails to parse, the whole constructor throws.
        Transitions = dto.Transitions.Select(t => new PreExecutionTransition(t)).ToList();
    }

    public string Name { get; init; }
    public string State { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsFinal { get; init; }
    public bool IsInitial { get; init; }
    public int? SubprocessLevel { get; init; }
    public string LocalizedState { get; init; }
    public List<PreExecutionTransition> Transitions { get; init; }
}

/// <summary>
/// More or less copies the TransitionDto, but with enum classifier (for json serialization purposes)
/// </summary>
internal record PreExecutionTransition
{
    public PreExecutionTransition(TransitionDto dto)
    {
        CommandName = dto.Command;
        NextActivityName = dto.NextActivity;
        TriggerType = dto.Type;
        // Enum.Parse is case-sensitive here and throws ArgumentException for a name that is not a
        // TransitionClassifier member, or ArgumentNullException for null.
        Classifier = Enum.Parse<TransitionClassifier>(dto.Classifier);
        LocalizedCommandName = dto.LocalizedCommand;
    }

    public string CommandName { get; init; }
    public string NextActivityName { get; init; }
    public string TriggerType { get; init; }

    /// <summary>
    /// Both attributes make the enum serialize as its member name rather than its number, under
    /// System.Text.Json and Newtonsoft.Json alike.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    [JsonConverter(typeof(StringEnumConverter))]
    public TransitionClassifier Classifier { get; init; }

    public string LocalizedCommandName { get; init; }
}
