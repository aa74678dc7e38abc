using System.Data.Common;
using Microsoft.Data.SqlClient;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine.Mssql;

/// <summary>
/// SQL Server: [ ] names, OFFSET/FETCH paging, and [ escaped in LIKE patterns, where it opens a set.
/// </summary>
public class MssqlProviderBuilder(string connectionString, bool readOnly) : SqlProviderBuilder(connectionString, readOnly)
{
    public override string Name => "Mssql";

    public override DbConnection CreateConnection() => new SqlConnection(ConnectionString);

    public override string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// OFFSET/FETCH needs an ORDER BY; an unsorted page orders by nothing in particular.
    /// </summary>
    public override string Page(int skip, int take, bool ordered)
    {
        var page = (ordered ? "" : " ORDER BY (SELECT NULL)") + " OFFSET " + skip + " ROWS";
        return take > 0 ? page + " FETCH NEXT " + take + " ROWS ONLY" : page;
    }

    public override string EscapeLike(string text) => base.EscapeLike(text).Replace("[", "![");
}
