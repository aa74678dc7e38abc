namespace RenvoVio.DataEngine;

/// <summary>
/// Transactions of the current provider context.
/// </summary>
public class Session
{
    /// <summary>
    /// Opens a connection and a transaction on it for the current context; one at a time.
    /// </summary>
    public async Task<ITransaction> BeginTransactionAsync()
    {
        var context = ProviderContext.Current;
        if (context.Transaction != null)
            throw new InvalidOperationException("A transaction is already open in this provider context.");

        var connection = context.Builder.CreateConnection();
        try
        {
            await connection.OpenAsync();
            var transaction = new Transaction(context, connection, await connection.BeginTransactionAsync());
            context.Transaction = transaction;
            return transaction;
        }
        catch (Exception exception)
        {
            await connection.DisposeAsync();
            context.Options.ExceptionHandler?.Invoke(exception);
            throw;
        }
    }
}
