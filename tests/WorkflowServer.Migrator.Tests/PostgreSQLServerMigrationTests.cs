/*
 * Tests the workflow server's PostgreSQL schema, built in the fixture's schema by the engine
 * migrations and then the server migrations from the assembly that holds
 * Migration2000010WorkflowServer. The constructor runs both passes before every test against the
 * one shared fixture, so every pass after the first must leave the schema as it is. One test takes
 * a sorted text snapshot of columns, indexes and function result types. It then deletes the
 * VersionInfo row of version 20000010, migrates again and compares snapshots. The other two tests
 * seed rows through parameterized inserts on a connection whose search path is the fixture's
 * schema, then call the report functions and check their counts and column types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace WorkflowServer.Migrator.Tests;

/// <summary>
/// The server schema on PostgreSQL, migrated as the server does: the engine migrations, then the
/// server migrations of 013 through RunCustomMigration.
/// </summary>
public class PostgreSQLServerMigrationTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Both the migration runs and the unapplied-migrations check take this assembly, so a server
    /// migration placed in another assembly would be neither run nor checked.
    /// </summary>
    private static readonly Assembly ServerMigrations = typeof(Migration2000010WorkflowServer).Assembly;

    private readonly PostgresFixture _fixture;

    public PostgreSQLServerMigrationTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        // xUnit builds a new instance of the class for each test while the fixture lives for the
        // whole class, so these calls repeat on an already migrated schema. The engine migrations
        // go first, in the server's order, so the server scripts find the engine tables such as
        // WorkflowScheme.
        _fixture.Runtime.RunMigrations();
        _fixture.Runtime.RunCustomMigration(ServerMigrations);
    }

    [Fact]
    public async Task ServerScriptCreatesTheServerSchemaAndRunsAgainWithoutChange()
    {
        // Each entry is one line of DescribeSchemaAsync, for example "table.column data_type
        // is_nullable default".
        var schema = await DescribeSchemaAsync();
        // The dot after the table name keeps WorkflowServerUser from matching the columns of
        // WorkflowServerUserCredential. The space after Id rules out longer column names that
        // start with Id.
        foreach (var table in new[] { "WorkflowServerStats", "WorkflowServerProcessHistory", "WorkflowServerLogs",
                     "WorkflowServerProcessLogs", "WorkflowServerUser", "WorkflowServerUserCredential" })
            Assert.Contains(schema, c => c.StartsWith(table + ".Id "));
        // The expected line reads as a bit column that is not nullable and has the default
        // '0'::"bit".
        Assert.Contains("WorkflowScheme.DontFillIndox bit NO '0'::\"bit\"", schema);
        // Routine lines carry the "function " prefix, the name and a space, so this matches the
        // function name exactly.
        Assert.Contains(schema, c => c.StartsWith("function WorkflowReportByStats "));

        // Forgets that the script ran, so that the next run executes it on the schema it made.
        await using (var connection = _fixture.Provider.OpenConnection())
        await using (var forget = new NpgsqlCommand($"DELETE FROM \"{_fixture.SchemaName}\".\"VersionInfo\" WHERE \"Version\" = 20000010", connection))
            Assert.Equal(1, await forget.ExecuteNonQueryAsync());
        // Only version 20000010 is forgotten, so this pass runs that one script again over the
        // objects it made earlier. The engine pass runs too, in the same order as in the
        // constructor.
        _fixture.Runtime.RunMigrations();
        _fixture.Runtime.RunCustomMigration(ServerMigrations);

        // List equality compares element by element in the ORDER BY 1 order. Any column, index,
        // default or function result that the rerun adds, drops or changes makes the lists differ.
        Assert.Equal(schema, await DescribeSchemaAsync());
        // The rerun must have recorded version 20000010 again, so no server migration is left
        // unapplied.
        Assert.Empty(_fixture.Runtime.GetUnappliedMigrationNames(ServerMigrations));
    }

    /// <summary>
    /// Read as DatabaseOperations reads it: bigint counts, a process of a subprocess scheme counted
    /// under its root scheme, a scheme without processes with zeros.
    /// </summary>
    [Fact]
    public async Task SchemeReportCountsProcessesAndTransitionsUnderTheRootScheme()
    {
        // GUID suffixes keep these codes apart from the rows of other tests, which share the
        // fixture's schema.
        var code = "Root" + Guid.NewGuid().ToString("N");
        var idle = "Idle" + Guid.NewGuid().ToString("N");
        await using var connection = await OpenSchemaConnectionAsync();
        await InsertSchemeAsync(connection, code);
        await InsertSchemeAsync(connection, idle);
        // A process with no root scheme code is counted under its own scheme code.
        var process = await InsertProcessAsync(connection, code, null);
        // The subprocess runs on a scheme code that has no WorkflowScheme row. Its root scheme
        // code is the root scheme, so its process and its transition count under that code.
        var subprocess = await InsertProcessAsync(connection, "Sub" + Guid.NewGuid().ToString("N"), code);
        // Two transitions of the root process plus one of the subprocess give the expected 3.
        await InsertTransitionAsync(connection, process, new DateTime(2025, 1, 1, 10, 0, 0));
        await InsertTransitionAsync(connection, process, new DateTime(2025, 1, 1, 10, 5, 0));
        await InsertTransitionAsync(connection, subprocess, new DateTime(2025, 1, 1, 10, 10, 0));

        var rows = new Dictionary<string, (long, long)>();
        await using (var command = new NpgsqlCommand("SELECT * FROM \"WorkflowReportBySchemes\"()", connection))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
                rows[(string)reader["Code"]] = ((long)reader["ProcessCount"], (long)reader["TransitionCount"]);
        }

        // 2 processes (the root process and the subprocess) and 3 transitions.
        Assert.Equal((2L, 3L), rows[code]);
        // A scheme with no processes must still be listed, with zero counts rather than left out.
        Assert.Equal((0L, 0L), rows[idle]);
    }

    /// <summary>
    /// Statistics fall into the periods that start at datefrom (hours here); one of no process has
    /// no scheme. The values are read with the types DatabaseOperations expects.
    /// </summary>
    [Fact]
    public async Task StatsReportGroupsByPeriodSchemeTypeAndOutcome()
    {
        var code = "Stats" + Guid.NewGuid().ToString("N");
        var type = "Type" + Guid.NewGuid().ToString("N");
        await using var connection = await OpenSchemaConnectionAsync();
        await InsertSchemeAsync(connection, code);
        var process = await InsertProcessAsync(connection, code, null);
        // Duration is in milliseconds, and InsertStatAsync derives DateTo from it. Only the fourth
        // row (12:40) falls after dateto.
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 10, 40, 0), 10, true, process);
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 11, 20, 0), 21, true, process);
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 11, 29, 0), 30, false, null);
        await InsertStatAsync(connection, type, new DateTime(2025, 2, 1, 12, 40, 0), 40, true, process);

        var rows = new List<string>();
        await using (var command = new NpgsqlCommand("SELECT * FROM \"WorkflowReportByStats\"(@datefrom, @dateto, @period)", connection))
        {
            // From 10:30 to 11:30, the rows at 10:40, 11:20 and 11:29 all land in the single
            // period that starts at 10:30.
            command.Parameters.Add(new NpgsqlParameter("datefrom", NpgsqlDbType.Timestamp) { Value = new DateTime(2025, 2, 1, 10, 30, 0) });
            command.Parameters.Add(new NpgsqlParameter("dateto", NpgsqlDbType.Timestamp) { Value = new DateTime(2025, 2, 1, 11, 30, 0) });
            command.Parameters.Add(new NpgsqlParameter("period", NpgsqlDbType.Integer) { Value = 2 });
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Rows are filtered by this test's type, so stats of any other type in the shared
                // schema are ignored.
                if (reader["Type"] as string == type)
                    rows.Add($"{(DateTime)reader["Date"]:HH:mm} {reader["SchemeCode"] as string ?? "-"} {(bool)reader["IsSuccess"]} " +
                             $"{(long)reader["Count"]} {(long)reader["DurationAVG"]} {(long)reader["DurationMIN"]} {(long)reader["DurationMAX"]}");
            }
        }

        // The success group has 2 rows with durations 10 and 21: average 15.5, read as 15, minimum
        // 10, maximum 21. The failure row has no process, so no scheme, which is printed as "-".
        // The array also fixes the order in which the function returns the two groups.
        Assert.Equal(new[] { $"10:30 {code} True 2 15 10 21", "10:30 - False 1 30 30 30" }, rows);
    }

    /// <summary>
    /// A connection whose search path is the fixture's schema, so that the report functions and
    /// tables are named unqualified here.
    /// </summary>
    private async Task<NpgsqlConnection> OpenSchemaConnectionAsync()
    {
        // The search path comes from the fixture's connection string with the fixture's schema
        // added.
        var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_fixture.ConnectionString) { SearchPath = _fixture.SchemaName }.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Runs one statement with the given parameters and discards any result.
    /// </summary>
    private static async Task ExecuteAsync(NpgsqlConnection connection, string sql, params NpgsqlParameter[] parameters)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A minimal scheme row with an empty process XML is enough for the report functions.
    /// </summary>
    private static Task InsertSchemeAsync(NpgsqlConnection connection, string code) =>
        ExecuteAsync(connection, "INSERT INTO \"WorkflowScheme\" (\"Code\", \"Scheme\") VALUES (@code, '<Process />')",
            new NpgsqlParameter("code", code));

    /// <summary>
    /// A process on a process scheme of the given scheme code and root scheme code.
    /// </summary>
    private static async Task<Guid> InsertProcessAsync(NpgsqlConnection connection, string schemeCode, string rootSchemeCode)
    {
        // The process scheme and the process get separate ids, and the process points at the
        // scheme through SchemeId.
        var schemeId = Guid.NewGuid();
        var processId = Guid.NewGuid();
        // The root parameter is typed as varchar so that a null root scheme code is sent as a
        // typed DBNull.
        await ExecuteAsync(connection,
            "INSERT INTO \"WorkflowProcessScheme\" (\"Id\", \"DefiningParameters\", \"DefiningParametersHash\", \"SchemeCode\", \"Scheme\", \"RootSchemeCode\") " +
            "VALUES (@id, '{}', 'hash', @code, '<Process />', @root)",
            new NpgsqlParameter("id", schemeId), new NpgsqlParameter("code", schemeCode),
            new NpgsqlParameter("root", NpgsqlDbType.Varchar) { Value = (object)rootSchemeCode ?? DBNull.Value });
        // @id is used for both Id and RootProcessId, which makes each inserted process its own
        // root.
        await ExecuteAsync(connection,
            "INSERT INTO \"WorkflowProcessInstance\" (\"Id\", \"SchemeId\", \"RootProcessId\", \"CreationDate\") VALUES (@id, @scheme, @id, @created)",
            new NpgsqlParameter("id", processId), new NpgsqlParameter("scheme", schemeId),
            new NpgsqlParameter("created", NpgsqlDbType.Timestamp) { Value = new DateTime(2025, 1, 1) });
        return processId;
    }

    /// <summary>
    /// The activity names are fixed. The reports only count the rows of each process.
    /// </summary>
    private static Task InsertTransitionAsync(NpgsqlConnection connection, Guid processId, DateTime time) =>
        ExecuteAsync(connection,
            "INSERT INTO \"WorkflowProcessTransitionHistory\" (\"Id\", \"ProcessId\", \"FromActivityName\", \"ToActivityName\", \"TransitionTime\") " +
            "VALUES (@id, @process, 'A', 'B', @time)",
            new NpgsqlParameter("id", Guid.NewGuid()), new NpgsqlParameter("process", processId),
            new NpgsqlParameter("time", NpgsqlDbType.Timestamp) { Value = time });

    /// <summary>
    /// A statistics row with the parameter types of the server's WorkflowServerStats table object.
    /// </summary>
    private static Task InsertStatAsync(NpgsqlConnection connection, string type, DateTime from, int duration, bool isSuccess, Guid? processId) =>
        ExecuteAsync(connection,
            "INSERT INTO \"WorkflowServerStats\" (\"Id\", \"Type\", \"DateFrom\", \"DateTo\", \"Duration\", \"IsSuccess\", \"ProcessId\") " +
            "VALUES (@id, @type, @from, @to, @duration, @success, @process)",
            new NpgsqlParameter("id", NpgsqlDbType.Uuid) { Value = Guid.NewGuid() },
            new NpgsqlParameter("type", NpgsqlDbType.Varchar) { Value = type },
            new NpgsqlParameter("from", NpgsqlDbType.Timestamp) { Value = from },
            new NpgsqlParameter("to", NpgsqlDbType.Timestamp) { Value = from.AddMilliseconds(duration) },
            new NpgsqlParameter("duration", NpgsqlDbType.Integer) { Value = duration },
            new NpgsqlParameter("success", NpgsqlDbType.Bit) { Value = isSuccess },
            new NpgsqlParameter("process", NpgsqlDbType.Uuid) { Value = (object)processId ?? DBNull.Value });

    /// <summary>
    /// Columns, indexes and routines of the fixture's schema.
    /// </summary>
    private async Task<List<string>> DescribeSchemaAsync()
    {
        // The provider connection has no search path set, which is why every part of the query
        // filters on the schema name.
        await using var connection = _fixture.Provider.OpenConnection();
        // Columns, indexes and functions are merged into one text column. ORDER BY 1 sorts the
        // whole union, so two snapshots compare line by line.
        await using var command = new NpgsqlCommand(
            "SELECT table_name || '.' || column_name || ' ' || data_type || ' ' || is_nullable || ' ' || COALESCE(column_default, '') " +
            "FROM information_schema.columns WHERE table_schema = @schema " +
            "UNION ALL SELECT 'index ' || indexname || ' ' || indexdef FROM pg_indexes WHERE schemaname = @schema " +
            "UNION ALL SELECT 'function ' || p.proname || ' ' || pg_get_function_result(p.oid) FROM pg_proc p " +
            "INNER JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = @schema ORDER BY 1", connection);
        command.Parameters.AddWithValue("schema", _fixture.SchemaName);
        var result = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }
}
