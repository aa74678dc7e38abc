using System.Data.Common;

namespace RenvoVio.DataEngine;

/// <summary>
/// Owns its connection: the connection closes when the transaction ends, and the context forgets it.
/// </summary>
internal sealed class Transaction(ProviderContext context, DbConnection connection, DbTransaction transaction) : ITransaction, IDisposable
{
    private bool _completed;

    public DbConnection Connection { get; } = connection;

    public DbTransaction DbTransaction { get; } = transaction;

    public async Task CommitAsync()
    {
        await DbTransaction.CommitAsync();
        _completed = true;
    }

    public async Task RollbackAsync()
    {
        await DbTransaction.RollbackAsync();
        _completed = true;
    }

    public async ValueTask DisposeAsync()
    {
        if (context.Transaction == this)
            context.Transaction = null;

        if (!_completed)
            await DbTransaction.RollbackAsync();

        await DbTransaction.DisposeAsync();
        await Connection.DisposeAsync();
        _completed = true;
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
