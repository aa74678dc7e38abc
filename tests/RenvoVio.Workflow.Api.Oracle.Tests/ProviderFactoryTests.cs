using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Services;
using Xunit;

namespace RenvoVio.Workflow.Api.Oracle.Tests;

/// <summary>
/// The Workflow API's Oracle back end without a server: the statement is written, then fails for
/// want of a connection.
/// </summary>
public class ProviderFactoryTests
{
    [Fact]
    public async Task FactoryOfTheOracleIdGivesTheDataProviderThatQueriesTheOracleTables()
    {
        var factory = new ServiceCollection().AddWorkflowApi().AddWorkflowApiOracle().BuildServiceProvider()
            .GetRequiredService<IProviderFactoryRegistry>().Get("Oracle");
        var sql = new List<string>();
        var provider = (IDataProviderInternal)factory.CreateDataProvider("", new DataProviderCreationOptions { LogQueryAction = sql.Add });

        await Assert.ThrowsAnyAsync<Exception>(() => provider.Runtimes.GetAsync("r1"));

        // The engine's Oracle tables: upper-case names, and the Lock column renamed LOCKFLAG.
        Assert.Equal("""SELECT "RUNTIMEID", "LOCKFLAG" AS "LOCK", "STATUS", "RESTORERID", "NEXTTIMERTIME", "NEXTSERVICETIMERTIME", "LASTALIVESIGNAL" """
            + """FROM "WORKFLOWRUNTIME" WHERE "RUNTIMEID" = :p0 OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY""", Assert.Single(sql));
    }
}
