/*
 * Resolves the factory registered under "Mssql" and creates a data provider with an empty
 * connection string and a LogQueryAction that collects each statement. Runtimes.GetAsync then
 * writes its statement before failing for want of a connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Services;
using Xunit;

namespace RenvoVio.Workflow.Api.Mssql.Tests;

/// <summary>
/// The Workflow API's SQL Server back end without a server: the statement is written, then fails for
/// want of a connection.
/// </summary>
public class ProviderFactoryTests
{
    [Fact]
    public async Task FactoryOfTheMssqlIdGivesTheDataProviderThatQueriesTheSqlServerTables()
    {
        var factory = new ServiceCollection().AddWorkflowApi().AddWorkflowApiMssql().BuildServiceProvider()
            .GetRequiredService<IProviderFactoryRegistry>().Get("Mssql");
        var sql = new List<string>();
        var provider = (IDataProviderInternal)factory.CreateDataProvider("", new DataProviderCreationOptions { LogQueryAction = sql.Add });

        // Any exception passes, since only the logged SQL is checked.
        await Assert.ThrowsAnyAsync<Exception>(() => provider.Runtimes.GetAsync("r1"));

        // The single-row read is paged as OFFSET 0 ROWS FETCH NEXT 1 ROWS; SQL Server accepts
        // OFFSET only after ORDER BY, hence ORDER BY (SELECT NULL).
        Assert.Equal("SELECT [RuntimeId], [Lock], [Status], [RestorerId], [NextTimerTime], [NextServiceTimerTime], [LastAliveSignal] FROM [WorkflowRuntime] "
            + "WHERE [RuntimeId] = @p0 ORDER BY (SELECT NULL) OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", Assert.Single(sql));
    }
}
