namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// Serializable view of an exception for health responses: its type, message and inner
/// exception, without the stack trace.
/// </summary>
internal record ExceptionModel
{
    public ExceptionModel(Exception exception)
    {
        Type = exception.GetType().FullName ?? exception.GetType().Name;
        Message = exception.Message;
        InnerException = exception.InnerException == null ? null : new ExceptionModel(exception.InnerException);
    }

    public string Type { get; init; }

    public string Message { get; init; }

    public ExceptionModel? InnerException { get; init; }
}
