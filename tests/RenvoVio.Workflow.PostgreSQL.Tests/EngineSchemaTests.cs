/*
 * Checks the engine's PostgreSQL schema and its table objects against a shared fixture database.
 * The migration test describes every column of the fixture's schema as text, compares the table
 * set with a fixed list, then runs the migrations again and requires an identical description. The
 * other tests work through the provider's WorkflowProcessInstance table object on one open
 * connection each. They insert entities built by NewProcessInstance and read them back by key or
 * by raw parameterised SQL. AssertSameRow compares the rows column by column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Migrator;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// The engine migrations and the table objects the provider and the server build on.
/// </summary>
public class EngineSchemaTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// The exact set of engine tables expected in the fixture's schema; the first test adds
    /// VersionInfo and fails on any extra or missing table, so a migration that adds or drops a
    /// table must be reflected here.
    /// </summary>
    private static readonly string[] EngineTables =
    {
        "WorkflowApprovalHistory", "WorkflowForm", "WorkflowGlobalParameter", "WorkflowInbox", "WorkflowProcessAssignment",
        "WorkflowProcessInstance", "WorkflowProcessInstancePersistence", "WorkflowProcessInstanceStatus", "WorkflowProcessScheme",
        "WorkflowProcessTimer", "WorkflowProcessTransitionHistory", "WorkflowRuntime", "WorkflowScheme"
    };

    private readonly PostgresFixture _fixture;

    public EngineSchemaTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task MigrationsCreateEveryTableAndASecondRunChangesNothing()
    {
        var before = await DescribeSchemaAsync();
        // Each described column starts with "Table.Column", so the text before the first dot is
        // the table name; Distinct plus ordinal ordering turns the column list into a sorted table
        // list comparable with EngineTables plus VersionInfo.
        Assert.Equal(EngineTables.Append("VersionInfo").OrderBy(t => t, StringComparer.Ordinal),
            before.Select(c => c.Split('.')[0]).Distinct().OrderBy(t => t, StringComparer.Ordinal));

        // The schema already holds every table before this call, so this is a repeat run; the
        // checks below require it to change no column, type, nullability or default and to leave
        // no migration unapplied.
        _fixture.Runtime.RunMigrations();

        Assert.Equal(before, await DescribeSchemaAsync());
        Assert.Empty(_fixture.Runtime.GetUnappliedMigrationNames());
        await using var connection = _fixture.Provider.OpenConnection();
        // After the repeat run VersionInfo must still hold exactly one row, so the second run
        // recorded nothing.
        await using var count = new NpgsqlCommand($"SELECT COUNT(*) FROM \"{_fixture.SchemaName}\".\"VersionInfo\"", connection);
        Assert.Equal(1L, await count.ExecuteScalarAsync());
    }

    [Fact]
    public async Task RowWrittenThroughTableObjectReadsBackByKeyAndByParameterisedSelect()
    {
        var table = _fixture.Provider.WorkflowProcessInstance;
        var row = NewProcessInstance();
        await using var connection = _fixture.Provider.OpenConnection();

        // InsertAsync returns the affected row count, which is 1 for a new key.
        Assert.Equal(1, await table.InsertAsync(connection, row));

        AssertSameRow(row, await table.SelectByKeyAsync(connection, row.Id));
        // The SQL names the table through its ObjectName and binds typed Npgsql parameters;
        // RootProcessId is a fresh Guid for each entity, so exactly one row can match even if
        // other tests have left rows in the table.
        var selected = await table.SelectAsync(connection,
            $"SELECT * FROM {table.ObjectName} WHERE \"RootProcessId\" = @root AND \"StateName\" = @state",
            new NpgsqlParameter("root", NpgsqlDbType.Uuid) { Value = row.RootProcessId },
            new NpgsqlParameter("state", NpgsqlDbType.Text) { Value = row.StateName });
        AssertSameRow(row, Assert.Single(selected));
    }

    [Fact]
    public async Task SelectOfTwoColumnsFillsOnlyThoseTwo()
    {
        var table = _fixture.Provider.WorkflowProcessInstance;
        var row = NewProcessInstance();
        await using var connection = _fixture.Provider.OpenConnection();
        await table.InsertAsync(connection, row);

        // Only Id and StateName are selected, so every other property keeps its CLR default: null
        // for strings and nullable values, Guid.Empty for RootProcessId and default(DateTime) for
        // CreationDate.
        var selected = Assert.Single(await table.SelectAsync(connection,
            $"SELECT \"Id\", \"StateName\" FROM {table.ObjectName} WHERE \"Id\" = @id",
            new NpgsqlParameter("id", NpgsqlDbType.Uuid) { Value = row.Id }));

        Assert.Equal(row.Id, selected.Id);
        Assert.Equal(row.StateName, selected.StateName);
        Assert.Null(selected.ActivityName);
        Assert.Null(selected.SchemeId);
        Assert.Equal(Guid.Empty, selected.RootProcessId);
        Assert.Equal(default, selected.CreationDate);
        Assert.Null(selected.TenantId);
    }

    [Fact]
    public async Task UpdateAndDeleteGoByKey()
    {
        var table = _fixture.Provider.WorkflowProcessInstance;
        var row = NewProcessInstance();
        var other = NewProcessInstance();
        await using var connection = _fixture.Provider.OpenConnection();
        await table.InsertAsync(connection, row);
        await table.InsertAsync(connection, other);

        // LastTransitionDate goes from a value to null, so the comparison below requires the
        // update to store a null and not keep the old date.
        row.StateName = "Updated";
        row.LastTransitionDate = null;
        Assert.Equal(1, await table.UpdateAsync(connection, row));
        AssertSameRow(row, await table.SelectByKeyAsync(connection, row.Id));
        AssertSameRow(other, await table.SelectByKeyAsync(connection, other.Id));

        // Delete by key removes one row, and the second row, inserted alongside, must survive both
        // the update and the delete.
        Assert.Equal(1, await table.DeleteAsync(connection, row.Id));
        Assert.Null(await table.SelectByKeyAsync(connection, row.Id));
        Assert.NotNull(await table.SelectByKeyAsync(connection, other.Id));
    }

    private static WorkflowProcessInstanceEntity NewProcessInstance()
    {
        // CreationDate is rebuilt from the whole-second parts of the local time, so it has no
        // sub-second ticks, while LastTransitionDate keeps milliseconds; AssertSameRow compares
        // both exactly.
        var now = DateTime.Now;
        return new WorkflowProcessInstanceEntity
        {
            Id = Guid.NewGuid(),
            StateName = "Draft",
            ActivityName = "DraftActivity",
            SchemeId = Guid.NewGuid(),
            PreviousState = "Start",
            PreviousStateForDirect = "Start",
            PreviousStateForReverse = null,
            PreviousActivity = "StartActivity",
            PreviousActivityForDirect = "StartActivity",
            PreviousActivityForReverse = null,
            ParentProcessId = null,
            RootProcessId = Guid.NewGuid(),
            StartingTransition = "Begin",
            SubprocessName = null,
            CreationDate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second),
            LastTransitionDate = new DateTime(2024, 2, 29, 23, 59, 58, 123),
            CalendarName = "Default",
            TenantId = "tenant-" + Guid.NewGuid().ToString("N")
        };
    }

    private static void AssertSameRow(WorkflowProcessInstanceEntity expected, WorkflowProcessInstanceEntity actual)
    {
        Assert.NotNull(actual);
        // The column list comes from a fresh table object's DBColumns, so every mapped column is
        // compared by name through GetValue, including ones added later.
        foreach (var column in new PostgreSQL.Tables.WorkflowProcessInstance(null, 30).DBColumns)
            Assert.Equal(expected.GetValue(column.Name), actual.GetValue(column.Name));
    }

    /// <summary>
    /// Columns of the fixture's schema as "Table.Column type nullability default", ordered.
    /// </summary>
    private async Task<List<string>> DescribeSchemaAsync()
    {
        await using var connection = _fixture.Provider.OpenConnection();
        // In PostgreSQL, concatenating a NULL yields NULL, so COALESCE turns a missing column
        // default into an empty string; ORDER BY 1 sorts by the whole composed text, which makes
        // two descriptions comparable as lists.
        await using var command = new NpgsqlCommand(
            "SELECT table_name || '.' || column_name || ' ' || data_type || ' ' || is_nullable || ' ' || COALESCE(column_default, '') " +
            "FROM information_schema.columns WHERE table_schema = @schema ORDER BY 1", connection);
        command.Parameters.AddWithValue("schema", _fixture.SchemaName);
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }
}
