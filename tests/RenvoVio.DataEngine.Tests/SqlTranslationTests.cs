/*
 * Checks the SQL text and parameters the data engine writes for a statement, with no database
 * behind it. Each case opens a provider context for one dialect, builds a query on a Collection,
 * and renders it into a SqlStatement whose Parameters collect the values sent apart from the text.
 * InboxRow takes its table name, key and column rules from attributes. LockRow has its Oracle
 * names changed at run time through MetadataPool. The last case runs writes against an unreachable
 * host, showing that value checks and the read-only flag stop them first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.DataEngine.Mssql;
using RenvoVio.DataEngine.Metadata;
using RenvoVio.DataEngine.Mysql;
using RenvoVio.DataEngine.Oracle;
using RenvoVio.DataEngine.Postgres;
using RenvoVio.DataEngine.Queries.Filters;
using RenvoVio.DataEngine.Sql;
using Xunit;

namespace RenvoVio.DataEngine.Tests;

/// <summary>
/// The SQL the engine writes for a statement, built in a provider context without a database.
/// </summary>
public class SqlTranslationTests
{
    /// <summary>
    /// The column attributes feed the write test below: IdentityId is required and at most 8 long,
    /// so a 9-character value or a null assignment is refused.
    /// </summary>
    [TableName("WorkflowInbox")]
    public class InboxRow
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        [DataRequired]
        [DataLength(8)]
        public string IdentityId { get; set; } = null!;

        public string? TenantId { get; set; }
    }

    /// <summary>
    /// Opens the provider context for builder, lets build shape a select over all of InboxRow, and
    /// renders it into a fresh SqlStatement. The statement's Parameters are returned with the text,
    /// so a case can check which values went out as parameters rather than into the SQL. The
    /// context is disposed when the method returns, after ToSql has run.
    /// </summary>
    private static (string Sql, SqlParameters Parameters) Select(IProviderBuilder builder, Func<Queries.SelectConstructor<InboxRow>, Queries.SelectConstructor<InboxRow>> build)
    {
        using var _ = ProviderContext.Use(builder);
        var statement = new SqlStatement<InboxRow>();
        return (build(new Collection<InboxRow>().Select()).ToSql(statement), statement.Parameters);
    }

    [Fact]
    public void CapturedValuesBecomeParametersAndANullTenantBecomesIsNull()
    {
        string? tenantId = null;
        var identity = "alice' OR '1'='1";

        // tenantId is null, so that comparison is written as IS NULL and adds no parameter. Only
        // identity becomes @p0, which is why exactly one parameter comes back and the quotes in it
        // never reach the SQL text.
        var (sql, parameters) = Select(new PostgresProviderBuilder("", false),
            s => s.Where(e => e.IdentityId == identity && e.TenantId == tenantId));

        Assert.Equal("SELECT \"Id\", \"IdentityId\", \"TenantId\" FROM \"WorkflowInbox\" WHERE (\"IdentityId\" = @p0 AND \"TenantId\" IS NULL)", sql);
        Assert.Equal(identity, Assert.Single(parameters.Values).Value);
    }

    [Fact]
    public void SearchTextMatchesItsWildcardsLiterally()
    {
        // A prefix pattern appends % after the text. Each literal % and _ in it, and the escape
        // character ! itself, gets a ! in front: "50%_off!" becomes "50!%!_off!!%", and ESCAPE '!'
        // tells the database how to read it.
        var (sql, parameters) = Select(new PostgresProviderBuilder("", false),
            s => s.Where(new LikeFilter(new PropertyFilter("IdentityId"), new LikePatternFilter(new ConstantFilter("50%_off!"), LikePatternType.Prefix))));

        Assert.EndsWith("WHERE \"IdentityId\" LIKE @p0 ESCAPE '!'", sql);
        Assert.Equal("50!%!_off!!%", parameters.Values[0].Value);
    }

    [Fact]
    public void AnEmptyInListMatchesNothingAndAFieldTheEntityLacksIsRefused()
    {
        // An empty IN list is written as the always-false 1 = 0, not as an empty IN list.
        var (sql, _) = Select(new PostgresProviderBuilder("", false),
            s => s.Where(new InFilter(new PropertyFilter("Id"), new ArrayFilter([]))));

        Assert.EndsWith("WHERE 1 = 0", sql);
        // Password is not a property of InboxRow, so building this filter throws ArgumentException
        // instead of putting the name into the SQL.
        Assert.Throws<ArgumentException>(() => Select(new PostgresProviderBuilder("", false),
            s => s.Where(new EqualFilter(new PropertyFilter("Password"), new ConstantFilter("x")))));
    }

    [Fact]
    public void PagesAreWrittenInEachDialect()
    {
        // Skip alone on MySQL is still written with a LIMIT, the value the assertion expects,
        // before OFFSET 20.
        var (mysql, _) = Select(new MysqlProviderBuilder("", false), s => s.Skip(20));
        var (mssql, _) = Select(new MssqlProviderBuilder("", false), s => s.Skip(20).Take(10));

        // MySQL tables are lower case and OFFSET needs a LIMIT; SQL Server paging needs an ORDER BY.
        Assert.EndsWith("FROM `workflowinbox` LIMIT 18446744073709551615 OFFSET 20", mysql);
        Assert.EndsWith("FROM [WorkflowInbox] ORDER BY (SELECT NULL) OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY", mssql);
    }

    public class LockRow
    {
        [PrimaryKey]
        public Guid Id { get; set; }

        public Guid Lock { get; set; }
    }

    [Fact]
    public void ColumnsRenamedForOneProviderAreReadBackUnderTheirPropertyNames()
    {
        // Both renames are set on the Oracle metadata of LockRow, the table name and the Lock
        // column. The Postgres statement below still comes out with the property names as they
        // stand.
        MetadataPool<LockRow>.GetMetadata("Oracle").GetNameFn = _ => "LockRows";
        MetadataPool<LockRow>.GetMetadata("Oracle").Columns.First(c => c.OriginalName == "Lock").GetNameFn = _ => "LOCKFLAG";

        string oracle, postgres;
        // On Oracle, names come out upper case. The renamed column is read back AS "LOCK", so it
        // still maps to the Lock property, and Take(1) becomes OFFSET 0 ROWS FETCH NEXT 1 ROWS
        // ONLY.
        using (ProviderContext.Use(new OracleProviderBuilder("", false)))
            oracle = new Collection<LockRow>().Select().Where(e => e.Lock == Guid.Empty).Take(1).ToSql(new SqlStatement<LockRow>());
        using (ProviderContext.Use(new PostgresProviderBuilder("", false)))
            postgres = new Collection<LockRow>().Select().ToSql(new SqlStatement<LockRow>());

        Assert.Equal("SELECT \"ID\", \"LOCKFLAG\" AS \"LOCK\" FROM \"LOCKROWS\" WHERE \"LOCKFLAG\" = :p0 OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", oracle);
        Assert.Equal("SELECT \"Id\", \"Lock\" FROM \"LockRow\"", postgres);
    }

    [Fact]
    public async Task ValuesTheColumnRefusesAndWritesOnAReadOnlyProviderFailBeforeTheDatabase()
    {
        // No server behind these connection strings: each statement must fail before it connects.
        await using (ProviderContext.Use(new PostgresProviderBuilder("Host=invalid", false)))
        {
            // IdentityId has 9 characters, one over DataLength(8), so InsertAsync must refuse the
            // row before any connection is opened.
            var tooLong = new InboxRow { Id = Guid.NewGuid(), IdentityId = "123456789" };
            await Assert.ThrowsAsync<ArgumentException>(() => new Collection<InboxRow>().InsertAsync(tooLong));
            // Setting the required IdentityId to null is refused the same way, even though this
            // update carries no filter.
            await Assert.ThrowsAsync<ArgumentException>(() => new Collection<InboxRow>().Update().Set(e => e.IdentityId, null!).ExecuteAsync());
        }

        // This provider is built with true as its second argument, and a delete through it fails
        // with InvalidOperationException, unlike the value errors above.
        await using (ProviderContext.Use(new PostgresProviderBuilder("Host=invalid", true)))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => new Collection<InboxRow>().DeleteAsync(e => e.Id == Guid.Empty));
        }
    }
}
