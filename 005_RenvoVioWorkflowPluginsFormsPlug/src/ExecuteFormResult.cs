/*
 * Holds the outcome of executing a form as exactly one of three cases: success, validation error
 * or system error. Callers create it by returning any case value, which converts implicitly. They
 * read it through Is* checks, As* accessors, nullable getters or ResultType.
 */
using RenvoVio.Workflow.Core.Utils.OneOf;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public sealed class ExecuteFormResult : OneOfBase<ExecuteFormSuccess, ValidationError, SystemError>
{
    /// <summary>
    /// Private, so the implicit conversions below are the only way to create an instance.
    /// </summary>
    private ExecuteFormResult(
        OneOf<ExecuteFormSuccess, ValidationError, SystemError> input
    ) : base(input) { }

    /// <summary>
    /// Maps the held case to the enum in the same order as the generic type arguments: success,
    /// then validation error, then system error.
    /// </summary>
    public ValidatedResultType ResultType =>
        Match(
            _ => ValidatedResultType.Success,
            _ => ValidatedResultType.ValidationError,
            _ => ValidatedResultType.SystemError
        );

    public bool IsSuccess => IsT0;

    public bool IsValidationError => IsT1;

    public bool IsSystemError => IsT2;

    public ExecuteFormSuccess AsSuccess => AsT0;

    public ValidationError AsValidationError => AsT1;

    public SystemError AsSystemError => AsT2;

    /// <summary>
    /// Each nullable getter returns the value for its own case and null for any other, so it can be
    /// read without checking Is* first.
    /// </summary>
    public ExecuteFormSuccess? Success =>
        Match<ExecuteFormSuccess?>(success => success, _ => null, _ => null);

    public SystemError? SystemError =>
        Match<SystemError?>(_ => null, _ => null, error => error);

    public ValidationError? ValidationError =>
        Match<ValidationError?>(_ => null, validationError => validationError, _ => null);

    public static implicit operator ExecuteFormResult(SystemError systemError)
    {
        return new ExecuteFormResult(systemError);
    }

    public static implicit operator ExecuteFormResult(ValidationError validationError)
    {
        return new ExecuteFormResult(validationError);
    }

    public static implicit operator ExecuteFormResult(ExecuteFormSuccess executeFormSuccess)
    {
        return new ExecuteFormResult(executeFormSuccess);
    }

    /// <summary>
    /// These casts read AsT0 to AsT2 directly and make no case check of their own, so test the
    /// matching Is* property before casting.
    /// </summary>
    public static explicit operator ExecuteFormSuccess(ExecuteFormResult executeFormResult)
    {
        return executeFormResult.AsT0;
    }

    public static explicit operator ValidationError(ExecuteFormResult executeFormResult)
    {
        return executeFormResult.AsT1;
    }

    public static explicit operator SystemError(ExecuteFormResult executeFormResult)
    {
        return executeFormResult.AsT2;
    }
}
