/*
 * Outcome of fetching a form bound to a process: either the process form or a system error. Values
 * are produced only by implicit conversion from one of the two cases, since the constructor is
 * private. Callers can branch on ResultType or IsSuccess, or read the nullable accessors.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public sealed class GetProcessFormResult
    : OneOfBase<GetProcessFormSuccess, SystemError>
{
    private GetProcessFormResult(
        OneOf<GetProcessFormSuccess, SystemError> input
    )
        : base(input) { }

    /// <summary>
    /// A held success maps to Success, and a held error maps to SystemError.
    /// </summary>
    public ResultType ResultType =>
        Match(
            _ => ResultType.Success,
            _ => ResultType.SystemError
        );

    public bool IsSuccess => IsT0;
    public bool IsSystemError => IsT1;

    public GetProcessFormSuccess AsSuccess => AsT0;
    public SystemError AsSystemError => AsT1;

    /// <summary>
    /// Null here means the result carries a system error.
    /// </summary>
    public GetProcessFormSuccess? Success =>
        Match(success => success, _ => null);

    public SystemError? SystemError => Match(_ => null, error => error);

    public static implicit operator GetProcessFormResult(
        SystemError systemError
    ) => new(systemError);

    public static implicit operator GetProcessFormResult(
        GetProcessFormSuccess getProcessFormSuccess
    ) => new(getProcessFormSuccess);

    /// <summary>
    /// Unwraps through AsSuccess and AsSystemError, matching the held case.
    /// </summary>
    public static explicit operator GetProcessFormSuccess(
        GetProcessFormResult getProcessFormResult
    ) => getProcessFormResult.AsSuccess;

    public static explicit operator SystemError(
        GetProcessFormResult getProcessFormResult
    ) => getProcessFormResult.AsSystemError;
}
