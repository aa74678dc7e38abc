using System.Data.Common;

namespace RenvoVio.DataEngine;

/// <summary>
/// Owns its connection. A commit or a rollback ends it: the connection closes and the context's
/// later statements run on connections of their own again. Ending it otherwise rolls it back.
/// </summary>
internal sealed class Transaction(ProviderContext context, DbConnection connection, DbTransaction transaction) : ITransaction, IDisposable
{
    private bool _ended;

    public DbConnection Connection { get; } = connection;

    public DbTransaction DbTransaction { get; } = transaction;

    public async Task CommitAsync()
    {
        await DbTransaction.CommitAsync();
        await EndAsync();
    }

    public async Task RollbackAsync()
    {
        await DbTransaction.RollbackAsync();
        await EndAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_ended)
            return;

        try
        {
            await DbTransaction.RollbackAsync();
        }
        finally
        {
            await EndAsync();
        }
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async Task EndAsync()
    {
        _ended = true;
        if (context.Transaction == this)
            context.Transaction = null;

        await DbTransaction.DisposeAsync();
        await Connection.DisposeAsync();
    }
}
