/*
 * Checks the SQL text and the SqlParameter list that MSSQLProvider's query builders produce for
 * sortings, pages and filters. Each builder returns the SQL string and appends its parameters to a
 * caller-supplied list. The Value helper then looks parameters up by name. Values such as JSON
 * sort paths, page offsets and filter values travel as parameters, not as inline text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using Xunit;

namespace RenvoVio.Workflow.DbPersistence.Tests;

/// <summary>
/// The SQL the provider builds where the query depends on the request: sortings, pages, filters.
/// No server runs here, so the text and the parameters are checked as SQL Server would take them.
/// </summary>
public class QueryBuildingTests
{
    /// <summary>
    /// SchemaName "wf" is what qualifies every table name in the expected SQL.
    /// </summary>
    private static readonly MSSQLProvider Provider = new(new PersistenceProviderOptions("Server=127.0.0.1;Database=none") { SchemaName = "wf" });

    [Fact]
    public void GlobalParameterPageSortedByAValuePropertyReadsItThroughAQuotedJsonPath()
    {
        var parameters = new List<SqlParameter>();

        // Page 3 of size 10 gives a skip of (3 - 1) * 10 = 20, bound as a long, and a take of 10.
        // The sort field is quoted into a JSON path with its inner quotes backslash-escaped. Rows
        // are then ordered by that path and tie-broken by Name and Id.
        var sql = Provider.GlobalParametersQuery(null, "Settings", Sorting.Create("net \"total\"", SortDirection.Desc), Paging.Create(3, 10), parameters);

        Assert.Equal("SELECT [Name], [Value] FROM [wf].[WorkflowGlobalParameter] " +
                     "WHERE [Type] = @type AND ([TenantId] = @tenantId OR ([TenantId] IS NULL AND @tenantId IS NULL)) " +
                     "ORDER BY JSON_VALUE([Value], @sortPath) DESC, [Name], [Id] OFFSET @pageSkip ROWS FETCH NEXT @pageTake ROWS ONLY", sql);
        // A null tenant is bound as DBNull, which the IS NULL branch of the WHERE clause matches.
        Assert.Equal(DBNull.Value, Value(parameters, "tenantId"));
        Assert.Equal("$.\"net \\\"total\\\"\"", Value(parameters, "sortPath"));
        Assert.Equal(20L, Value(parameters, "pageSkip"));
        Assert.Equal(10, Value(parameters, "pageTake"));
    }

    [Fact]
    public void EmptyPageSkipsEveryRowAsFetchTakesNoCountBelowOne()
    {
        var parameters = new List<SqlParameter>();

        Provider.GlobalParametersQuery("tenant", "Settings", null, Paging.Create(1, 0), parameters);

        // A page size of 0 becomes a skip of long.MaxValue with a take of 1. The query stays valid
        // but returns no rows.
        Assert.Equal(long.MaxValue, Value(parameters, "pageSkip"));
        Assert.Equal(1, Value(parameters, "pageTake"));
    }

    [Fact]
    public void SortingByATieBreakColumnNamesItOnceInOrderBy()
    {
        // Sort names are matched case-insensitively. The duplicate "dateCreation" is dropped, and
        // sorting by AssignmentId maps to [Id], so no further tie-break column is appended.
        var globalParameters = Provider.GlobalParametersQuery(null, "Settings", Sorting.Create("name", SortDirection.Desc), null, new List<SqlParameter>());
        var assignments = Provider.AssignmentsQuery(null,
            new List<Sorting> { Sorting.Create("DateCreation", SortDirection.Desc), Sorting.Create("AssignmentId"), Sorting.Create("dateCreation") },
            null, new List<SqlParameter>());

        Assert.EndsWith(" ORDER BY [Name] DESC, [Id]", globalParameters);
        Assert.EndsWith(" ORDER BY [DateCreation] DESC, [Id] ASC", assignments);
    }

    [Fact]
    public void AssignmentsOfAnyOtherCodeIncludeThoseWithoutOne()
    {
        var processId = Guid.NewGuid();
        var parameters = new List<SqlParameter>();

        // With false, ProcessIdEqual produces "="; with true, CodeEquals produces "<>" together
        // with an IS NULL alternative, so rows with no code also match. Page 2 of size 5 skips 5
        // rows.
        var sql = Provider.AssignmentsQuery(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("approve", true).IsDeleted(false),
            null, Paging.Create(2, 5), parameters);

        Assert.EndsWith(" FROM [wf].[WorkflowProcessAssignment] " +
                        "WHERE [ProcessId] = @processId AND ([AssignmentCode] <> @code OR [AssignmentCode] IS NULL) AND [IsDeleted] = @isDeleted " +
                        "ORDER BY [DateCreation], [Id] OFFSET @pageSkip ROWS FETCH NEXT @pageTake ROWS ONLY", sql);
        // Parameters are appended in filter order and then paging order.
        Assert.Equal(new[] { "processId", "code", "isDeleted", "pageSkip", "pageTake" }, parameters.Select(p => p.ParameterName));
        Assert.Equal(SqlDbType.UniqueIdentifier, parameters[0].SqlDbType);
        Assert.Equal(processId, parameters[0].Value);
        Assert.Equal(5L, Value(parameters, "pageSkip"));
    }

    [Fact]
    public void SortingAssignmentsByAFieldThatIsNoColumnIsRefused()
    {
        // A sort field that maps to no known column throws ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            Provider.AssignmentsQuery(null, new List<Sorting> { Sorting.Create("Name; DROP TABLE x") }, null, new List<SqlParameter>()));
    }

    private static object Value(List<SqlParameter> parameters, string name)
    {
        // Single also fails if a parameter name was added twice, so each name must appear exactly
        // once.
        return parameters.Single(p => p.ParameterName == name).Value;
    }
}
