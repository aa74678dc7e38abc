using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Oracle.Tables;
using Xunit;

namespace RenvoVio.Workflow.Oracle.Tests;

/// <summary>
/// The SQL and values the provider builds where they depend on the request or on Oracle's
/// conventions. No server runs here, so text and values are checked as Oracle would take them.
/// </summary>
public class QueryBuildingTests
{
    private static readonly OracleProvider Provider = new(new PersistenceProviderOptions("Data Source=127.0.0.1/none") { SchemaName = "wf" });

    [Fact]
    public void GlobalParameterPageSortedByAValuePropertyWritesTheJsonPathAsAQuotedLiteral()
    {
        var parameters = new List<OracleParameter>();

        var sql = Provider.GlobalParametersQuery(null, "Settings", Sorting.Create("it's \"total\"", SortDirection.Desc), Paging.Create(3, 10), parameters);

        // Oracle takes no bind variable as a JSON path: the name's quote is doubled in the literal.
        Assert.Equal("SELECT Name, Value FROM \"WF\".\"WORKFLOWGLOBALPARAMETER\" " +
                     "WHERE Type = :type AND (TenantId = :tenantId OR (TenantId IS NULL AND :tenantId IS NULL)) " +
                     "ORDER BY JSON_VALUE(Value, '$.\"it''s \\\"total\\\"\"') DESC, Name, Id OFFSET :pageSkip ROWS FETCH NEXT :pageTake ROWS ONLY", sql);
        Assert.Equal(4, parameters.Count);
    }

    [Fact]
    public void StatusRowReadFromUpperCaseColumnsReachesTheEntityUnderItsOwnNames()
    {
        var table = new StatusTable();
        var id = Guid.NewGuid();

        // Oracle returns unquoted names upper-case, and Lock is stored as LOCKFLAG.
        Assert.Equal("Lock", table.EntityKey("LOCKFLAG"));
        Assert.Equal("Id", table.EntityKey("ID"));
        Assert.Equal("\"WF\".\"WORKFLOWPROCESSINSTANCES\"", table.ObjectName);

        // A Guid goes out as its RAW(16) bytes and comes back as the same Guid.
        var raw = table.ToDb("Id", id);
        Assert.Equal(id.ToByteArray(), raw);
        Assert.Equal(id, table.FromDb("Id", raw));
    }

    /// <summary>
    /// The status table object with its name and value mapping opened to the test.
    /// </summary>
    private class StatusTable : WorkflowProcessInstanceStatus
    {
        public StatusTable() : base("wf", 30)
        {
        }

        public string EntityKey(string columnName) => ToEntityKey(columnName);

        public object ToDb(string columnName, object value) => ToDbValue(DBColumns.Find(c => c.Name == columnName)!, value);

        public object FromDb(string columnName, object value) => FromDbValue(columnName, value);
    }
}
