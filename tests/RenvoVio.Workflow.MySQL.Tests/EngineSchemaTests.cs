/*
 * Runs against a real MySQL database supplied by MySqlFixture, already migrated once. The first
 * test checks which engine tables exist, runs the migrations again and requires the column layout
 * to be unchanged. The other tests write, read, update and delete WorkflowProcessInstance rows
 * through the provider's table object, with Guid parameters and an explicit transaction. All tests
 * share the fixture's database, and each test uses fresh Guid ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Migrator;
using Xunit;

namespace RenvoVio.Workflow.MySQL.Tests;

/// <summary>
/// The engine migrations and the table objects the provider and the server build on.
/// </summary>
public class EngineSchemaTests : IClassFixture<MySqlFixture>
{
    /// <summary>
    /// The names are compared case-insensitively, so the casing the server reports does not matter.
    /// </summary>
    private static readonly string[] EngineTables =
    {
        "workflowapprovalhistory", "workflowform", "workflowglobalparameter", "workflowinbox", "workflowprocessassignment",
        "workflowprocessinstance", "workflowprocessinstancepersistence", "workflowprocessinstancestatus", "workflowprocessscheme",
        "workflowprocesstimer", "workflowprocesstransitionhistory", "workflowruntime", "workflowscheme"
    };

    private readonly MySqlFixture _fixture;

    /// <summary>
    /// xUnit creates the fixture once per class and hands the same instance to every test.
    /// </summary>
    public EngineSchemaTests(MySqlFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task MigrationsCreateEveryTableAndASecondRunChangesNothing()
    {
        var before = await DescribeDatabaseAsync();
        // Only the table part before the first dot is compared. It must be exactly the engine
        // tables plus VersionInfo.
        Assert.Equal(EngineTables.Append("VersionInfo").OrderBy(t => t, StringComparer.OrdinalIgnoreCase),
            before.Select(c => c.Split('.')[0]).Distinct().OrderBy(t => t, StringComparer.OrdinalIgnoreCase));

        // This is the second run, since the fixture already migrated the database. An identical
        // column description afterwards shows the migrations are idempotent.
        _fixture.Runtime.RunMigrations();

        Assert.Equal(before, await DescribeDatabaseAsync());
        Assert.Empty(_fixture.Runtime.GetUnappliedMigrationNames());
        await using var connection = _fixture.Provider.OpenConnection();
        await using var count = new MySqlCommand("SELECT COUNT(*) FROM `VersionInfo`", connection);
        // A single VersionInfo row means the rerun recorded nothing new.
        Assert.Equal(1L, await count.ExecuteScalarAsync());
    }

    /// <summary>
    /// The server code binds Guids as MySqlDbType.Binary parameters and reads rows through the
    /// table objects; both must meet the BINARY(16) values the provider writes.
    /// </summary>
    [Fact]
    public async Task RowWrittenThroughTableObjectIsFoundByAGuidParameterAndReadBackWithItsGuids()
    {
        var table = _fixture.Provider.WorkflowProcessInstance;
        // ParentProcessId is left unset, and CreationDate carries milliseconds.
        var row = new WorkflowProcessInstanceEntity
        {
            Id = Guid.NewGuid(),
            StateName = "Draft",
            ActivityName = "Draft",
            SchemeId = Guid.NewGuid(),
            RootProcessId = Guid.NewGuid(),
            CreationDate = new DateTime(2024, 3, 4, 5, 6, 7, 123),
            TenantId = "tenant"
        };
        await using var connection = _fixture.Provider.OpenConnection();

        Assert.Equal(1, await table.InsertAsync(connection, row));

        var byKey = await table.SelectByKeyAsync(connection, row.Id);
        // Exact equality requires the Guid columns and the milliseconds of CreationDate to survive
        // the round trip, and the unset parent to read back as null.
        Assert.Equal((row.Id, row.SchemeId, row.RootProcessId, (Guid?)null, row.CreationDate, "tenant"),
            (byKey.Id, byKey.SchemeId, byKey.RootProcessId, byKey.ParentProcessId, byKey.CreationDate, byKey.TenantId));
        // A Binary parameter holding the Guid must match the stored value. Columns left out of the
        // SELECT, such as TenantId, come back as null.
        var selected = Assert.Single(await table.SelectAsync(connection,
            $"SELECT DISTINCT `Id`, `StateName` FROM {table.DbTableName} WHERE `RootProcessId` = @root",
            new MySqlParameter("root", MySqlDbType.Binary) { Value = row.RootProcessId }));
        Assert.Equal((row.Id, "Draft", (string)null), (selected.Id, selected.StateName, selected.TenantId));

        Assert.Equal(1, await table.DeleteAsync(connection, row.Id));
        // After the delete, a key lookup returns null rather than throwing.
        Assert.Null(await table.SelectByKeyAsync(connection, row.Id));
    }

    /// <summary>
    /// MySqlConnector refuses a command that is not given the connection's open transaction, so
    /// this fails if the table object drops the transaction it is handed.
    /// </summary>
    [Fact]
    public async Task CommandsRunWithParametersInTheTransactionTheyAreGiven()
    {
        var table = _fixture.Provider.WorkflowProcessInstance;
        var row = new WorkflowProcessInstanceEntity { Id = Guid.NewGuid(), StateName = "Draft", ActivityName = "Draft", RootProcessId = Guid.NewGuid(), CreationDate = DateTime.Now };
        await using var connection = _fixture.Provider.OpenConnection();
        await table.InsertAsync(connection, row);
        // Each command gets its own parameter object.
        MySqlParameter Id() => new("id", MySqlDbType.Binary) { Value = row.Id };

        await using (var transaction = await connection.BeginTransactionAsync())
        {
            // The update affects one row inside the transaction, which is then rolled back.
            Assert.Equal(1, await table.ExecuteCommandNonQueryAsync(connection,
                $"UPDATE {table.DbTableName} SET `StateName` = 'RolledBack' WHERE `Id` = @id", transaction, Id()));
            await transaction.RollbackAsync();
        }

        // This read runs outside the transaction and still sees Draft, so the update must have run
        // inside the rolled-back transaction.
        Assert.Equal("Draft", await table.ExecuteCommandScalarAsync(connection, $"SELECT `StateName` FROM {table.DbTableName} WHERE `Id` = @id", Id()));
    }

    private async Task<List<string>> DescribeDatabaseAsync()
    {
        await using var connection = _fixture.Provider.OpenConnection();
        // One string per column, ordered by table and ordinal position. A difference in columns,
        // their order, their type or their nullability changes the list.
        await using var command = new MySqlCommand(
            "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME, ' ', COLUMN_TYPE, ' ', IS_NULLABLE) FROM information_schema.COLUMNS " +
            "WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME, ORDINAL_POSITION", connection);
        var columns = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(0));
        return columns;
    }
}
