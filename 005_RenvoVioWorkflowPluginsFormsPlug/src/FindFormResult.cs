/*
 * Internal two-case result of looking up one form: either the form with its commands, or a system
 * error. Either value converts implicitly, so a lookup can return it directly; check IsSuccess
 * before reading FormAndCommands.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

internal class FindFormResult : OneOfBase<FormAndCommands, SystemError>
{
    private FindFormResult(
        OneOf<FormAndCommands, SystemError> input
    ) : base(input) { }

    public bool IsSuccess => IsT0;

    public bool IsError => IsT1;

    public FormAndCommands FormAndCommands => AsT0;

    public SystemError SystemError => AsT1;

    public static implicit operator FindFormResult(FormAndCommands formAndCommands)
    {
        return new FindFormResult(formAndCommands);
    }

    public static implicit operator FindFormResult(SystemError systemError)
    {
        return new FindFormResult(systemError);
    }
}
