/*
 * Converts a workflow command between the core runtime type and a serialisable record, in both
 * directions. The constructor taking a core command copies its fields and converts parameters and
 * the classifier by enum member name. ToCoreModel builds a new core command, replacing null lists
 * with empty ones and adding identities one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace RenvoVio.Workflow.Api.Models;

internal record WorkflowCommand
{
    /// <summary>
    /// Both JSON serialisers use this constructor; it sets Identities to an empty list so the
    /// record starts with none.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    [Newtonsoft.Json.JsonConstructor]
    public WorkflowCommand(Guid processId, string name, string? validForActivityName)
    {
        ProcessId = processId;
        Name = name;
        ValidForActivityName = validForActivityName;
        Identities = new List<string>();
    }

    public WorkflowCommand(Core.Runtime.WorkflowCommand command): this(
        command.ProcessId,
        command.CommandName,
        command.ValidForActivityName)
    {
        LocalizedName = command.LocalizedName;
        // Each core parameter is wrapped in a new CommandParameter, giving a fresh list.
        Parameters = command.Parameters.Select(parameter => new CommandParameter(parameter)).ToList();
        ValidForStateName = command.ValidForStateName;
        IsForSubprocess = command.IsForSubprocess;
        // The classifier is matched by member name, so Enum.Parse throws if the core name does not
        // exist in the API enum.
        Classifier = Enum.Parse<TransitionClassifier>(command.Classifier.ToString());
        Identities = command.Identities.ToList();
    }
    public Guid ProcessId { get; init; }
    public string Name { get; init; }
    public string? LocalizedName { get; init; }
    public List<CommandParameter>? Parameters { get; init; } = new();
    public string? ValidForActivityName { get; init; }
    public string? ValidForStateName { get; init; }
    public bool IsForSubprocess { get; init; }

    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public TransitionClassifier? Classifier { get; init; }
    public List<string>? Identities { get; init; } = new();

    public Core.Runtime.WorkflowCommand ToCoreModel()
    {
        var command = new Core.Runtime.WorkflowCommand
        {
            ProcessId = ProcessId,
            CommandName = Name,
            LocalizedName = LocalizedName,
            Parameters = Parameters?.Select(parameter => parameter.ToCoreModel()).ToList() ?? new List<Core.Runtime.CommandParameter>(),
            ValidForActivityName = ValidForActivityName,
            ValidForStateName = ValidForStateName,
            IsForSubprocess = IsForSubprocess,
            Classifier = Classifier is null ? default : Enum.Parse<Core.Model.TransitionClassifier>(Classifier.ToString()!)
        };

        // Identities are added through AddIdentity instead of being assigned; a null list adds
        // none.
        Identities?.ForEach(identity => command.AddIdentity(identity));

        return command;
    }
}
