/*
 * Holds either a successful list of executable forms or a system error. The constructor is
 * private, so the implicit conversions from either case are the only way to build one. The Is, As
 * and nullable accessors all read that single held case.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public sealed class GetExecutableFormsResult
    : OneOfBase<GetExecutableFormsSuccess, SystemError>
{
    private GetExecutableFormsResult(
        OneOf<GetExecutableFormsSuccess, SystemError> input
    )
        : base(input) { }

    /// <summary>
    /// Maps the held case to a ResultType: the first lambda runs for a success, the second for a
    /// system error.
    /// </summary>
    public ResultType ResultType =>
        Match(
            _ => ResultType.Success,
            _ => ResultType.SystemError
        );

    public bool IsSuccess => IsT0;
    public bool IsSystemError => IsT1;

    public GetExecutableFormsSuccess AsSuccess => AsT0;
    public SystemError AsSystemError => AsT1;

    /// <summary>
    /// Yields the success, or null when an error is held, so a caller can test for null instead of
    /// checking IsSuccess first.
    /// </summary>
    public GetExecutableFormsSuccess? Success =>
        Match(success => success, _ => null);

    public SystemError? SystemError => Match(_ => null, error => error);

    public static implicit operator GetExecutableFormsResult(
        SystemError systemError
    ) => new(systemError);

    public static implicit operator GetExecutableFormsResult(
        GetExecutableFormsSuccess getExecutableFormsSuccess
    ) => new(getExecutableFormsSuccess);

    /// <summary>
    /// The explicit casts delegate to the As accessors, so they behave the same when the other case
    /// is held.
    /// </summary>
    public static explicit operator GetExecutableFormsSuccess(
        GetExecutableFormsResult getExecutableFormsResult
    ) => getExecutableFormsResult.AsSuccess;

    public static explicit operator SystemError(
        GetExecutableFormsResult getExecutableFormsResult
    ) => getExecutableFormsResult.AsSystemError;
}
