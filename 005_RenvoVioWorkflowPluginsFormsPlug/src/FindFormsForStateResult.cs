/*
 * Internal result of looking up several forms: either the found forms together with the commands,
 * or a system error.
 */
using System.Collections.Immutable;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

/// <summary>
/// Pairs the parameter forms that were found with the workflow commands returned alongside them.
/// </summary>
internal record FormsAndCommands(
    ImmutableList<ProcessParameterForm> Forms,
    ImmutableList<WorkflowCommand> Commands
);

/// <summary>
/// Created only through the implicit conversions, because the constructor is private; read
/// AsSuccess only when IsSuccess is true.
/// </summary>
internal sealed class FindFormsResult : OneOfBase<FormsAndCommands, SystemError>
{
    private FindFormsResult(
        OneOf<FormsAndCommands, SystemError> input
    ) : base(input) { }

    public bool IsSuccess => IsT0;

    public bool IsSystemError => IsT1;

    public FormsAndCommands AsSuccess => AsT0;

    public SystemError SystemError => AsT1;

    public static implicit operator FindFormsResult(FormsAndCommands formsAndCommands)
    {
        return new FindFormsResult(formsAndCommands);
    }

    public static implicit operator FindFormsResult(SystemError systemError)
    {
        return new FindFormsResult(systemError);
    }
}
