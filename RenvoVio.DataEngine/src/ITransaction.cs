namespace RenvoVio.DataEngine;

/// <summary>
/// A transaction of the current provider context; the statements run under that context until it
/// ends take part in it. Disposing it without a commit rolls it back.
/// </summary>
public interface ITransaction : IAsyncDisposable
{
    Task CommitAsync();

    Task RollbackAsync();
}
