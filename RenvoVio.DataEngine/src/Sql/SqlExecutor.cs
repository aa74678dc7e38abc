using System.Data.Common;
using Dapper;

namespace RenvoVio.DataEngine.Sql;

/// <summary>
/// Runs one statement of the current context: inside its open transaction if there is one,
/// otherwise on a connection of its own. The options see the SQL before and any failure after.
/// </summary>
internal static class SqlExecutor
{
    public static async Task<TResult> RunAsync<TResult>(ProviderContext context, string sql, SqlParameters parameters,
        Func<DbConnection, CommandDefinition, Task<TResult>> run)
    {
        var options = context.Options;
        options.LogQueryAction?.Invoke(sql);
        int? timeout = options.CommandTimeout > 0 ? options.CommandTimeout : null;
        try
        {
            var transaction = context.Transaction;
            if (transaction != null)
                return await run(transaction.Connection, new CommandDefinition(sql, parameters, transaction.DbTransaction, timeout));

            await using var connection = context.Builder.CreateConnection();
            await connection.OpenAsync();
            return await run(connection, new CommandDefinition(sql, parameters, null, timeout));
        }
        catch (Exception exception)
        {
            options.ExceptionHandler?.Invoke(exception);
            throw;
        }
    }

    public static Task<int> ExecuteAsync(ProviderContext context, string sql, SqlParameters parameters)
    {
        return RunAsync(context, sql, parameters, (connection, command) => connection.ExecuteAsync(command));
    }

    public static void EnsureWritable(ProviderContext context)
    {
        if (context.Builder.ReadOnly)
            throw new InvalidOperationException($"The {context.Name} provider is read-only.");
    }
}
