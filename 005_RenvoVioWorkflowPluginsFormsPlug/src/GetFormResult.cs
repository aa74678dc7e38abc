/*
 * Result of fetching a single form: either the found form or a system error. It can only be
 * created by implicitly converting a GetFormSuccess or a SystemError, because the constructor is
 * private.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public sealed class GetFormResult
    : OneOfBase<GetFormSuccess, SystemError>
{
    private GetFormResult(OneOf<GetFormSuccess, SystemError> input)
        : base(input) { }

    /// <summary>
    /// The first lambda handles the success case and the second handles the error case.
    /// </summary>
    public ResultType ResultType =>
        Match(
            _ => ResultType.Success,
            _ => ResultType.SystemError
        );

    public bool IsSuccess => IsT0;
    public bool IsSystemError => IsT1;

    public GetFormSuccess AsSuccess => AsT0;
    public SystemError AsSystemError => AsT1;

    /// <summary>
    /// Returns null instead of the success when an error is held.
    /// </summary>
    public GetFormSuccess? Success => Match(success => success, _ => null);

    public SystemError? SystemError => Match(_ => null, error => error);

    public static implicit operator GetFormResult(SystemError systemError) =>
        new(systemError);

    public static implicit operator GetFormResult(
        GetFormSuccess getFormSuccess
    ) => new(getFormSuccess);

    /// <summary>
    /// Both casts go through the As accessors for the matching case.
    /// </summary>
    public static explicit operator GetFormSuccess(
        GetFormResult getFormResult
    ) => getFormResult.AsSuccess;

    public static explicit operator SystemError(GetFormResult getFormResult) =>
        getFormResult.AsSystemError;
}
