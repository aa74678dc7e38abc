/*
 * Extension methods on the database providers: one loads a workflow server admin user by id from
 * Oracle and can attach its credentials, and two write a batch of log entries in one round trip,
 * MySQL as a single multi-row parameterized INSERT and PostgreSQL as a binary COPY. Each method
 * opens its own connection and disposes it when done. Both log writers take the column list from
 * the shared _logTableColumnNames and then supply values by name or by position, so that list and
 * the value code must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer;
#nullable enable
public static partial class DatabaseOperations
{
    public static async Task<User?> GetWorkflowServerAdminUserAsync(this OracleProvider provider, Guid id, bool loadCredentials = false)
    {
        // The user read and the credential read both use this one connection.
        await using var conn = provider.OpenConnection();

        var user = await provider
            .WorkflowServerUser()
            .GetUserAsync(conn, id)
            .ConfigureAwait(false);

        // Credentials are read only when asked for and a user was found; an unknown id returns
        // null without a second query.
        if (loadCredentials && user is not null)
        {
            foreach (var credential in await provider
                .WorkflowServerUserCredential()
                .LoadCredentialsAsync(conn, user.Id).ConfigureAwait(false))
            {
                // Each loaded credential is attached to the user object that is returned.
                WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            }
        }

        return user;
    }

    public static async Task InsertManyAsync(this MySQLProvider provider, IEnumerable<LogEntry> messages)
    {
        await using var conn = provider.OpenConnection();

        // The connection is opened here only if OpenConnection did not already open it.
        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync().ConfigureAwait(false);
        }

        var sb = new StringBuilder();
        // Builds one INSERT with a placeholder tuple per message, each placeholder being a column
        // name plus the message index; with two messages and columns Id and Message the text ends
        // "(@Id0, @Message0)," then "(@Id1, @Message1)".
        sb.AppendLine($@"INSERT INTO `{provider.WorkflowServerLogs().DbTableName}` ({string.Join(", ", _logTableColumnNames.Select(c => $@"`{c}`"))})");
        sb.AppendLine(@"VALUES");

        for (var i = 0; i < messages.Count(); i++)
        {
            if (i != 0)
            {
                sb.AppendLine(@",");
            }

            sb.Append(@$"({string.Join(", ", _logTableColumnNames.Select(_ => $@"@{_}{i}"))})");
        }

        await using var command = new MySqlCommand(sb.ToString(), conn);

        foreach (var (m, i) in messages.Select((m, i) => (m, i)))
        {
            // These names must equal column name plus index as built above, so a column added to
            // the list needs a matching parameter here. The Id is a fresh Guid stored as its
            // bytes, and Level is narrowed to sbyte.
            command.Parameters.AddWithValue($@"Id{i}", Guid.NewGuid().ToByteArray());
            command.Parameters.AddWithValue($@"Message{i}", m.Message);
            command.Parameters.AddWithValue($@"MessageTemplate{i}", m.MessageTemplate);
            command.Parameters.AddWithValue($@"Timestamp{i}", m.Timestamp);
            command.Parameters.AddWithValue($@"Exception{i}", m.Exception);
            command.Parameters.AddWithValue($@"PropertiesJson{i}", m.PropertiesJson);
            command.Parameters.AddWithValue($@"Level{i}", (sbyte)m.Level);
            command.Parameters.AddWithValue($@"RuntimeId{i}", m.RuntimeId);
        }

        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public static async Task InsertManyAsync(this PostgreSQLProvider provider, IEnumerable<LogEntry> messages)
    {
        await using var conn = provider.OpenConnection();

        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync().ConfigureAwait(false);
        }

        // Binary COPY streams all rows through one command, and each row's values are written by
        // position, so the Write calls below must follow the order of _logTableColumnNames.
        await using var writer = conn.BeginBinaryImport($@"COPY {provider.WorkflowServerLogs().ObjectName}({string.Join(", ", _logTableColumnNames.Select(c => $@"""{c}"""))}) FROM STDIN BINARY;");

        foreach (var message in messages)
        {
            writer.StartRow();
            // Every row gets a newly generated id, not one taken from the entry.
            writer.Write(Guid.NewGuid(), NpgsqlTypes.NpgsqlDbType.Uuid);
            writer.Write(message.Message, NpgsqlTypes.NpgsqlDbType.Text);
            writer.Write(message.MessageTemplate, NpgsqlTypes.NpgsqlDbType.Text);
            writer.Write(message.Timestamp, NpgsqlTypes.NpgsqlDbType.Timestamp);
            writer.Write(message.Exception, NpgsqlTypes.NpgsqlDbType.Text);
            writer.Write(message.PropertiesJson, NpgsqlTypes.NpgsqlDbType.Text);
            writer.Write((short)message.Level, NpgsqlTypes.NpgsqlDbType.Smallint);
            writer.Write(message.RuntimeId, NpgsqlTypes.NpgsqlDbType.Varchar);
        }

        // CompleteAsync commits the import; if the writer is disposed without it, the COPY is
        // cancelled and no rows are stored.
        await writer.CompleteAsync().ConfigureAwait(false);
    }
}
