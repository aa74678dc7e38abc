/*
 * Migrates a MySQL/MariaDB database through the fixture the way the server does, engine migrations
 * first and then the server migration assembly, in the constructor of every test. The tests
 * compare a text description of the schema built from information_schema before and after
 * rerunning all scripts, restore inbox columns that an older engine lacked, and call the
 * WorkflowReportByStats procedure on rows inserted by hand. Rows are written with raw SQL, GUIDs
 * as 16-byte arrays, and random codes and types keep each test's rows apart in the shared
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.MySQL.Tests;
using WorkflowServer.Migrator.MySQL.Migrations;
using Xunit;

namespace WorkflowServer.Migrator.Tests;

/// <summary>
/// The server schema on MySQL/MariaDB, migrated as the server does: the engine migrations, then the
/// server migrations of 006 through RunCustomMigration.
/// </summary>
public class MySQLServerMigrationTests : IClassFixture<MySqlFixture>
{
    private static readonly Assembly ServerMigrations = typeof(Migration2000010WorkflowServerStats).Assembly;

    private readonly MySqlFixture _fixture;

    public MySQLServerMigrationTests(MySqlFixture fixture)
    {
        _fixture = fixture;
        // Runs before each test, since xUnit makes a new class instance per test, so every test
        // starts from a migrated schema.
        _fixture.Runtime.RunMigrations();
        _fixture.Runtime.RunCustomMigration(ServerMigrations);
    }

    [Fact]
    public async Task ServerScriptsCreateTheServerSchemaAndRunAgainWithoutChange()
    {
        // Each line of the description is one column, one index column or one routine, so the
        // checks below match line prefixes.
        var schema = await DescribeDatabaseAsync();
        foreach (var table in new[] { "workflowserverstats", "workflowserverprocesshistory", "workflowserverlogs",
                     "workflowserverprocesslogs", "workflowserveruser", "workflowserverusercredential" })
            Assert.Contains(schema, c => c.StartsWith(table + ".Id "));
        // The scheme table's DontFillIndox column is checked with its type and nullability, not
        // just its presence.
        Assert.Contains(schema, c => c.StartsWith("workflowscheme.DontFillIndox tinyint(1) NO "));
        Assert.Contains(schema, c => c.StartsWith("index workflowserverstats.ix_workflowserverstats_processid "));
        // Routines are described by name and an MD5 of their body, so any change to a procedure
        // changes its line.
        Assert.Contains(schema, c => c.StartsWith("PROCEDURE WorkflowReportByStats "));

        // Forgets that the scripts ran, so that the next run executes each of them (or its check) on
        // the schema they made.
        await using (var connection = _fixture.Provider.OpenConnection())
        await using (var forget = new MySqlCommand("DELETE FROM `VersionInfo` WHERE `Version` >= 2000000", connection))
            Assert.Equal(19, await forget.ExecuteNonQueryAsync());
        // The rerun must leave the description equal line for line and must record every server
        // migration again.
        _fixture.Runtime.RunMigrations();
        _fixture.Runtime.RunCustomMigration(ServerMigrations);

        Assert.Equal(schema, await DescribeDatabaseAsync());
        Assert.Empty(_fixture.Runtime.GetUnappliedMigrationNames(ServerMigrations));
    }

    /// <summary>
    /// An inbox table of an older engine, without the date and the commands of an entry, gets both
    /// from 2000050.
    /// </summary>
    [Fact]
    public async Task InboxAlterationAddsTheColumnsAnOlderInboxLacks()
    {
        await using var connection = _fixture.Provider.OpenConnection();
        // Dropping the two columns gives the older inbox; removing 2000050's row from VersionInfo
        // is what makes the next run apply it again.
        await ExecuteAsync(connection, "ALTER TABLE `workflowinbox` DROP COLUMN `AddingDate`, DROP COLUMN `AvailableCommands`");
        await ExecuteAsync(connection, "DELETE FROM `VersionInfo` WHERE `Version` = 2000050");

        _fixture.Runtime.RunCustomMigration(ServerMigrations);

        // Only the inbox table's lines are kept from the description.
        var columns = (await DescribeDatabaseAsync()).Where(c => c.StartsWith("workflowinbox.")).ToList();
        Assert.Contains(columns, c => c.StartsWith("workflowinbox.AddingDate datetime(6) NO "));
        Assert.Contains(columns, c => c.StartsWith("workflowinbox.AvailableCommands longtext YES "));
    }

    /// <summary>
    /// Called and read as DatabaseOperations does: a stored procedure with datefrom, dateto and
    /// period, statistics falling into the periods that start at datefrom (hours here), one of no
    /// process without a scheme, and the values with the types the server expects.
    /// </summary>
    [Fact]
    public async Task StatsReportGroupsByPeriodSchemeTypeAndOutcome()
    {
        // The random code and operation type keep these rows apart from those of other tests; the
        // reader loop below keeps only rows of this type.
        var code = "Stats" + Guid.NewGuid().ToString("N");
        var type = "Type" + Guid.NewGuid().ToString("N");
        await using var connection = _fixture.Provider.OpenConnection();
        await InsertSchemeAsync(connection, code);
        var process = await InsertProcessAsync(connection, code);
        // The window asked for runs from 10:30 to 11:30; this row and the next two fall inside it.
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 10, 40, 0), 10, true, process);
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 11, 20, 0), 21, true, process);
        // This failed row has no process, so its scheme code is null and it forms a group of its
        // own.
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 11, 29, 0), 30, false, null);
        // At 12:40 this row lies after dateto and must not be counted.
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 12, 40, 0), 40, true, process);

        var rows = new List<string>();
        await using (var command = new MySqlCommand("WorkflowReportByStats", connection) { CommandType = CommandType.StoredProcedure })
        {
            command.Parameters.Add(new MySqlParameter("datefrom", MySqlDbType.DateTime) { Value = new DateTime(2025, 2, 1, 10, 30, 0) });
            command.Parameters.Add(new MySqlParameter("dateto", MySqlDbType.DateTime) { Value = new DateTime(2025, 2, 1, 11, 30, 0) });
            command.Parameters.Add(new MySqlParameter("period", MySqlDbType.Int32) { Value = 2 });
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each kept row becomes one line: period start, scheme code or -, outcome, count,
                // and average, minimum and maximum duration.
                if (reader["OperationType"] as string == type)
                    rows.Add($"{(DateTime)reader["Date"]:HH:mm} {reader["SchemeCode"] as string ?? "-"} {(bool)reader["IsSuccess"]} " +
                             $"{(long)reader["Count"]} {(long)reader["DurationAVG"]} {(long)reader["DurationMIN"]} {(long)reader["DurationMAX"]}");
            }
        }

        // Worked through: the period starting at 10:30 holds the 10:40, 11:20 and 11:29 rows. The
        // failed row alone gives 1 30 30 30. The two successes give count 2, minimum 10, maximum
        // 21, and their average 15.5 is read as 15. The group without a scheme is expected first.
        Assert.Equal(new[] { "10:30 - False 1 30 30 30", $"10:30 {code} True 2 15 10 21" }, rows);
    }

    private static async Task ExecuteAsync(MySqlConnection connection, string sql, params MySqlParameter[] parameters)
    {
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        await command.ExecuteNonQueryAsync();
    }

    private static Task InsertSchemeAsync(MySqlConnection connection, string code) =>
        ExecuteAsync(connection, "INSERT INTO `workflowscheme` (`Code`, `Scheme`) VALUES (@code, '<Process />')",
            new MySqlParameter("code", code));

    /// <summary>
    /// A process on a process scheme of the given scheme code.
    /// </summary>
    private static async Task<Guid> InsertProcessAsync(MySqlConnection connection, string schemeCode)
    {
        var schemeId = Guid.NewGuid();
        var processId = Guid.NewGuid();
        // The process scheme row links the scheme code to an id that the process row then
        // references.
        await ExecuteAsync(connection,
            "INSERT INTO `workflowprocessscheme` (`Id`, `DefiningParameters`, `DefiningParametersHash`, `SchemeCode`, `Scheme`) " +
            "VALUES (@id, '{}', 'hash', @code, '<Process />')",
            new MySqlParameter("id", schemeId.ToByteArray()), new MySqlParameter("code", schemeCode));
        // The process is its own root, and its creation date is fixed and has nothing to do with
        // the statistics window.
        await ExecuteAsync(connection,
            "INSERT INTO `workflowprocessinstance` (`Id`, `SchemeId`, `RootProcessId`, `CreationDate`) VALUES (@id, @scheme, @id, @created)",
            new MySqlParameter("id", processId.ToByteArray()), new MySqlParameter("scheme", schemeId.ToByteArray()),
            new MySqlParameter("created", new DateTime(2025, 1, 1)));
        return processId;
    }

    /// <summary>
    /// A statistics row with the parameter types of the server's WorkflowServerStats table object.
    /// </summary>
    private static Task InsertStatAsync(MySqlConnection connection, string type, DateTime from, int duration, bool isSuccess, Guid? processId) =>
        ExecuteAsync(connection,
            "INSERT INTO `workflowserverstats` (`Id`, `Type`, `DateFrom`, `DateTo`, `Duration`, `IsSuccess`, `ProcessId`) " +
            "VALUES (@id, @type, @from, @to, @duration, @success, @process)",
            new MySqlParameter("id", MySqlDbType.Binary) { Value = Guid.NewGuid().ToByteArray() },
            new MySqlParameter("type", MySqlDbType.VarChar) { Value = type },
            new MySqlParameter("from", MySqlDbType.DateTime) { Value = from },
            new MySqlParameter("to", MySqlDbType.DateTime) { Value = from.AddMilliseconds(duration) },
            new MySqlParameter("duration", MySqlDbType.Int32) { Value = duration },
            new MySqlParameter("success", MySqlDbType.Bit) { Value = isSuccess },
            new MySqlParameter("process", MySqlDbType.Binary) { Value = (object)processId?.ToByteArray() ?? DBNull.Value });

    /// <summary>
    /// Columns, indexes and routines of the fixture's database.
    /// </summary>
    private async Task<List<string>> DescribeDatabaseAsync()
    {
        await using var connection = _fixture.Provider.OpenConnection();
        // Three sources are merged into one sorted list of strings, all limited to the current
        // database: columns with their type, nullability, default and collation; index columns by
        // position; and routines by type, name and MD5 of their definition. Sorting makes two
        // descriptions comparable with Assert.Equal.
        await using var command = new MySqlCommand(
            "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME, ' ', COLUMN_TYPE, ' ', IS_NULLABLE, ' ', COALESCE(COLUMN_DEFAULT, ''), ' ', COALESCE(COLLATION_NAME, '')) AS d " +
            "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
            "UNION ALL SELECT CONCAT('index ', TABLE_NAME, '.', INDEX_NAME, ' ', SEQ_IN_INDEX, ' ', COLUMN_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() " +
            "UNION ALL SELECT CONCAT(ROUTINE_TYPE, ' ', ROUTINE_NAME, ' ', MD5(ROUTINE_DEFINITION)) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() " +
            "ORDER BY d", connection);
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }
}
