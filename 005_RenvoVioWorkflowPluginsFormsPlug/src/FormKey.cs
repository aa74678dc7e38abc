/*
 * Defines the shapes used to identify and carry forms. A FormKey is a name with an optional
 * version, and a Form record is keyed by one. FormCommand holds a command name and its localized
 * name. FormAndCommands internally pairs a parameter form with its workflow commands.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public record Form
{
#nullable disable

    /// <summary>
    /// Record copy constructor used by with-expressions; SetsRequiredMembers lets it satisfy the
    /// required FormKey and FormCode, which it copies from the original.
    /// </summary>
    [SetsRequiredMembers]
    protected Form(
        Form original
    )
    {
        FormKey = original.FormKey;
        FormCode = original.FormCode;
    }

#nullable restore

    public Form() { }

    public required FormKey FormKey { get; init; }
    public required string FormCode { get; init; }
}

internal record FormAndCommands
{
    public FormAndCommands(ProcessParameterForm ParameterForm, ImmutableList<WorkflowCommand> Commands)
    {
        this.ParameterForm = ParameterForm;
        this.Commands = Commands;
    }

    public ProcessParameterForm ParameterForm { get; init; }

    public ImmutableList<WorkflowCommand> Commands { get; init; }

    /// <summary>
    /// Lets callers unpack a result with var (form, commands).
    /// </summary>
    public void Deconstruct(out ProcessParameterForm ParameterForm, out ImmutableList<WorkflowCommand> Commands)
    {
        ParameterForm = this.ParameterForm;
        Commands = this.Commands;
    }
}

public class FormCommand
{
    public required string CommandName { get; init; }
    public required string LocalizedName { get; init; }
}

public class FormKey
{
    public required string FormName { get; init; }

    public int? FormVersion { get; init; }

    /// <summary>
    /// A null version prints latest: name Order with version 3 gives 'Order' version '3', and with
    /// no version gives 'Order' version 'latest'.
    /// </summary>
    public string FullName => "'" + FormName + "' version '" + (FormVersion.HasValue ? FormVersion.ToString() : "latest") + "'";
}
